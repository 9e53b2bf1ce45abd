using System.Buffers.Binary;
using System.Text;
using Fifa08Launcher;

namespace Fifa08Launcher.Tests;

/// <summary>Small game files, archives and disc images for the tests.</summary>
internal static class Make
{
    /// <summary>
    /// Each call makes a new, uniquely named temp folder. Nothing deletes it.
    /// </summary>
    public static string Folder() => Directory.CreateTempSubdirectory("fifa08-test-").FullName;

    public static void Big(string folder, string archive, params (string Name, byte[] Data)[] files) =>
        BigArchive.Write(Path.Combine(folder, archive), files);

    public static Dictionary<string, byte[]> Read(string archive) =>
        BigArchive.Entries(archive).ToDictionary(e => e.Name, e => BigArchive.Read(archive, e));

    /// <summary>
    /// An untiled DXT1 texture file: the data start at 0x28, the descriptor behind its
    /// marker, then one 8-byte block per 4 x 4 pixels with these two colours each.
    /// </summary>
    public static byte[] Dxt1(int width, int height, params (ushort C0, ushort C1)[] blocks)
    {
        var rx2 = new byte[128 + blocks.Length * 8];
        // The data offset is big-endian even though the colour blocks below are little-endian.
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(40), 128);
        new byte[] { 0xFF, 0xFF, 0, 0, 0xFF, 0xFF, 0, 0 }.CopyTo(rx2, 64);
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(76), 0x12);
        // Width - 1 sits in the low 13 bits and height - 1 above them: 8 x 8 gives 7 | 7 << 13 =
        // 0xE007.
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(80), (uint)(width - 1 | (height - 1) << 13));
        for (int i = 0; i < blocks.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(rx2.AsSpan(128 + i * 8), blocks[i].C0);
            BinaryPrimitives.WriteUInt16LittleEndian(rx2.AsSpan(130 + i * 8), blocks[i].C1);
            // Each byte 0xE4 gives a row of four pixels the indices 0, 1, 2, 3.
            BinaryPrimitives.WriteUInt32LittleEndian(rx2.AsSpan(132 + i * 8), 0xE4E4E4E4);
        }
        return rx2;
    }

    /// <summary>The first colour of a Dxt1 file's block.</summary>
    public static ushort Color(byte[] rx2, int block) => BinaryPrimitives.ReadUInt16LittleEndian(rx2.AsSpan(128 + block * 8));

    /// <summary>
    /// An Xbox disc image (XDVDFS) of these files, its game partition at the given byte.
    /// The root directory's entries are linked through their left subtrees, the
    /// folders' through their right ones.
    /// </summary>
    public static void Iso(string path, long partition, params (string Path, byte[] Data)[] files)
    {
        using FileStream iso = File.Create(path);
        // File data starts at sector 33, after the volume descriptor in sector 32.
        uint next = 33;
        uint Put(byte[] data)
        {
            uint sector = next;
            iso.Position = partition + sector * 2048L;
            iso.Write(data);
            // Even an empty file takes one sector, so no two files share a start.
            next += (uint)Math.Max(1, (data.Length + 2047) / 2048);
            return sector;
        }
        (uint Sector, uint Size) Folder(string folder)
        {
            // Every path under the folder gives its first name part. Distinct merges files that
            // share a subfolder.
            var names = files.Where(f => f.Path.StartsWith(folder))
                .Select(f => f.Path[folder.Length..].Split('/')[0]).Distinct().ToList();
            var table = new MemoryStream();
            var w = new BinaryWriter(table);
            for (int i = 0; i < names.Count; i++)
            {
                var file = files.FirstOrDefault(f => f.Path == folder + names[i]);
                // When no file has this exact path, the name is a folder. Its contents and table
                // are written before this table.
                var (start, size) = file.Data is null ? Folder(folder + names[i] + "/") : (Put(file.Data), (uint)file.Data.Length);
                // Entries are padded to 4 bytes because links count 4-byte units: at 0 with
                // "default.xex", (0 + 14 + 11 + 3) & ~3 = 28.
                int at = (int)table.Length, end = (at + 14 + names[i].Length + 3) & ~3;
                // The last entry's link is 0, which ends the chain.
                ushort link = (ushort)(i + 1 < names.Count ? end / 4 : 0);
                w.Write(folder.Length == 0 ? link : (ushort)0);
                w.Write(folder.Length == 0 ? (ushort)0 : link);
                w.Write(start);
                w.Write(size);
                // 0x10 marks a directory, which the reader tests for. 0x80 marks a plain file.
                w.Write((byte)(file.Data is null ? 0x10 : 0x80));
                w.Write((byte)names[i].Length);
                w.Write(Encoding.ASCII.GetBytes(names[i]));
                w.Flush();
                // Growing the stream zero-fills the padding.
                table.SetLength(end);
                table.Position = end;
            }
            byte[] bytes = table.ToArray();
            return (Put(bytes), (uint)bytes.Length);
        }
        var (root, rootSize) = Folder("");
        // The descriptor is written last because the root's sector is known only after everything
        // else is placed.
        iso.Position = partition + 32 * 2048;
        iso.Write(Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"));
        iso.Write(BitConverter.GetBytes(root));
        iso.Write(BitConverter.GetBytes(rootSize));
        // The file is extended so it covers the last sector used, even if that data is shorter.
        iso.SetLength(Math.Max(iso.Length, partition + next * 2048L));
    }

    /// <summary>PES 6's AFS archive: its magic, the count, then each entry's offset and length.</summary>
    public static byte[] Afs(params byte[][] entries)
    {
        var afs = new MemoryStream();
        afs.Write("AFS\0"u8);
        afs.Write(BitConverter.GetBytes(entries.Length));
        // Data starts after the 8-byte header and 8 bytes per entry: with 3 entries, byte 32.
        int at = 8 + entries.Length * 8;
        foreach (byte[] entry in entries)
        {
            afs.Write(BitConverter.GetBytes(at));
            afs.Write(BitConverter.GetBytes(entry.Length));
            at += entry.Length;
        }
        foreach (byte[] entry in entries)
            afs.Write(entry);
        return afs.ToArray();
    }
}
