using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Fifa08Launcher;

/// <summary>
/// Reading and writing EA's BIG archives (data0.big ... data7.big): the container used
/// by FIFA 08. Files are stored as RefPack-compressed blocks behind a list of names.
/// </summary>
public static class BigArchive
{
    /// <summary>The archive new files are written to (the most recently loaded one).</summary>
    public const string ModArchive = "data7.big";

    /// <summary>The archive's entries, in the order the game stores them.</summary>
    public static List<Entry> Entries(string path)
    {
        // Every multi-byte field in the header and name table is big-endian, read through Be.
        using var r = new BinaryReader(File.OpenRead(path));
        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic is not ("BIG4" or "BIGF"))
            throw new InvalidDataException($"{path} is not a BIG archive");
        r.ReadBytes(4);                       // size of the whole archive
        uint count = Be(r.ReadBytes(4));
        r.ReadBytes(4);                       // offset of the first file
        var entries = new List<Entry>();
        for (uint i = 0; i < count; i++)
        {
            uint offset = Be(r.ReadBytes(4));
            uint size = Be(r.ReadBytes(4));
            var name = new List<byte>();
            byte b;
            while ((b = r.ReadByte()) != 0) name.Add(b);
            entries.Add(new Entry(Encoding.Latin1.GetString(name.ToArray()), offset, size));
        }
        return entries;
    }

    /// <summary>A file's contents, with any RefPack compression already undone.</summary>
    public static byte[] Read(string path, Entry e)
    {
        using FileStream fs = File.OpenRead(path);
        // Entry.Size is the stored size, so a RefPack-compressed file grows once decompressed.
        fs.Position = e.Offset;
        byte[] raw = new byte[e.Size];
        int got = 0;
        while (got < raw.Length)
        {
            // Read may return fewer bytes than asked. A return of 0 means the archive ends inside
            // this entry, so this throws rather than hand back a zero-filled tail.
            int n = fs.Read(raw, got, raw.Length - got);
            if (n == 0) throw new EndOfStreamException(path);
            got += n;
        }
        return RefPackDecompress(raw);
    }

    /// <summary>
    /// Finds a file anywhere in the archives: data7.big first, then the base archives.
    /// </summary>
    public static byte[]? Find(string dataFolder, string name, bool withMods = true)
    {
        // Counting down means the first hit is in the highest-numbered archive, which overrides
        // lower ones. Starting at 6 skips data7.big. Each probe re-reads that archive's whole name
        // table.
        for (int n = withMods ? 7 : 6; n >= 0; n--)
        {
            string arch = Path.Combine(dataFolder, $"data{n}.big");
            if (!File.Exists(arch)) continue;
            var e = Entries(arch).FirstOrDefault(x =>
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (e != null) return Read(arch, e);
        }
        return null;
    }

    /// <summary>Writes a new archive holding these files (stored uncompressed) and its
    /// matching directory file (.bh).</summary>
    public static void Write(string path, IReadOnlyList<(string Name, byte[] Data)> files)
    {
        // header: magic, total size, count, first-offset, then the name table
        int nameBytes = files.Sum(x => 8 + Encoding.Latin1.GetByteCount(x.Name) + 1);
        // 16-byte header, the name table (8 bytes of offset and size plus the name and its
        // terminator per file), then the 8-byte padding entry.
        int firstFile = 16 + nameBytes + 8;            // the padding entry comes first
        // Rounds up to a multiple of 64, e.g. 100 becomes 128.
        int pad = (firstFile + 63) & ~63;              // files start on a 64-byte block

        var names = new MemoryStream();
        var offsets = new List<uint>();
        uint at = (uint)pad;
        foreach (var (name, data) in files)
        {
            offsets.Add(at);
            names.Write(Be(at));
            names.Write(Be((uint)data.Length));
            names.Write(Encoding.Latin1.GetBytes(name));
            names.WriteByte(0);
            // Each file takes its length rounded up to 64 bytes. This must match the zero fill
            // written after it, or every later offset is wrong.
            at += (uint)((data.Length + 63) & ~63);
        }
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("BIG4"));
            w.Write(at);                               // total size: the last file's end
            w.Write(Be((uint)files.Count));
            w.Write(Be((uint)firstFile));
            w.Write(names.ToArray());
            w.Write(Encoding.ASCII.GetBytes("L277"));  // the padding entry
            w.Write(new byte[] { 21, 5, 0, 0 });
            w.Write(new byte[pad - firstFile]);
            foreach (var (_, data) in files)
            {
                w.Write(data);
                // (-len) & 63 is the distance to the next 64-byte boundary, e.g. 100 bytes gets
                // 28.
                w.Write(new byte[(-data.Length) & 63]);
            }
        }
        // the directory: same names and offsets
        int tableBytes = 16 + (files.Count + 1) * 20;
        using var bh = new BinaryWriter(File.Create(Path.ChangeExtension(path, ".bh")));
        bh.Write(Encoding.ASCII.GetBytes("ViV4"));
        bh.Write(tableBytes);
        bh.Write(Be((uint)files.Count));
        bh.Write(Be((uint)tableBytes));
        for (int i = 0; i < files.Count; i++)
        {
            bh.Write(Be(offsets[i]));
            bh.Write(Be((uint)files[i].Data.Length));
            bh.Write(Be(0u));
            // The directory stores a hash in place of the name: high word first, both big-endian.
            ulong h = NameHash(files[i].Name);
            bh.Write(Be((uint)(h >> 32)));
            bh.Write(Be((uint)h));
        }
        bh.Write(Be(at));
        bh.Write(new byte[16]);
    }

    /// <summary>
    /// Hashes the exact Latin-1 bytes, so unlike Find it is case-sensitive. "a" gives 5381 * 33 +
    /// 97 = 177670. Overflow wraps modulo 2^64.
    /// </summary>
    public static ulong NameHash(string name)
    {
        ulong h = 5381;
        // The sbyte cast makes bytes above 0x7F count as negative, so they lower the hash.
        foreach (byte b in Encoding.Latin1.GetBytes(name)) h = h * 33 + (ulong)(sbyte)b;
        return h;
    }

    /// <summary>
    /// Undoes EA's RefPack compression. A file that does not start with the compression
    /// magic is already plain and is returned unchanged, so this can be called on any file.
    /// </summary>
    public static byte[] RefPackDecompress(byte[] d)
    {
        // Accepts first bytes 0x10, 0x11, 0x90 and 0x91 followed by 0xFB. Anything shorter than 5
        // bytes is returned as is.
        if (d.Length < 5 || d[1] != 0xFB || (d[0] & 0x3E) != 0x10) return d;
        int lenBytes = (d[0] & 0x80) != 0 ? 4 : 3;
        int p = 2;
        // Bit 0 means a size field precedes the decompressed size; it is skipped.
        if ((d[0] & 0x01) != 0) p += lenBytes;       // the decompressed size comes next
        int outSize = 0;
        // The decompressed size is big-endian, 3 bytes, or 4 when bit 7 of the first byte is set.
        for (int i = 0; i < lenBytes; i++) outSize = (outSize << 8) | d[p++];
        var output = new byte[outSize];
        int op = 0;
        while (p < d.Length && op < outSize)
        {
            int cc = d[p];
            int literal, copyLen, copyOff;
            if (cc < 0x80)                           // 0..3 literal bytes, 3..10 copied, 1 KB back
            {
                int b1 = d[p + 1];
                literal = cc & 3;
                copyLen = ((cc >> 2) & 7) + 3;
                // Bits 5 and 6 of cc are the top of the offset, so the largest is 0x300 + 255 + 1
                // = 1024.
                copyOff = ((cc & 0x60) << 3) + b1 + 1;
                p += 2;
            }
            else if (cc < 0xC0)                      // 4..67 copied, 16 KB back
            {
                int b1 = d[p + 1], b2 = d[p + 2];
                literal = b1 >> 6;
                copyLen = (cc & 0x3F) + 4;
                copyOff = ((b1 & 0x3F) << 8) + b2 + 1;
                p += 3;
            }
            else if (cc < 0xE0)                      // 5..1028 copied, 128 KB back
            {
                int b1 = d[p + 1], b2 = d[p + 2], b3 = d[p + 3];
                literal = cc & 3;
                copyLen = ((cc & 0x0C) << 6) + b3 + 5;
                // Up to 0x10000 + 0xFFFF + 1 = 131072 bytes back.
                copyOff = ((cc & 0x10) << 12) + (b1 << 8) + b2 + 1;
                p += 4;
            }
            else if (cc < 0xFC)                      // 4..112 literal bytes only
            {
                // Always a multiple of 4: 0xE0 gives 4 and 0xFB gives 112.
                literal = ((cc & 0x1F) << 2) + 4;
                copyLen = 0;
                copyOff = 0;
                p++;
            }
            else                                     // the last 0..3 literal bytes
            {
                literal = cc & 3;
                copyLen = 0;
                copyOff = 0;
                p++;
            }
            for (int i = 0; i < literal && op < outSize; i++) output[op++] = d[p++];
            // Copying one byte at a time lets an offset smaller than the length repeat recent
            // output, e.g. offset 1 fills a run with one byte.
            for (int i = 0; i < copyLen && op < outSize; i++, op++)
                output[op] = output[op - copyOff];
            // 0xFC and above end the stream once their literals are out.
            if (cc >= 0xFC) break;
        }
        return output;
    }

    private static uint Be(byte[] b) =>
        ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    private static byte[] Be(uint v) =>
        [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    public sealed record Entry(string Name, uint Offset, uint Size);
}
