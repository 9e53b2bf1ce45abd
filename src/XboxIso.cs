using System.IO;
using System.Text;

namespace Fifa08Launcher;

/// <summary>
/// Reads an Xbox 360 disc image (XDVDFS): 2048-byte sectors, a volume descriptor
/// in sector 32 of the game partition, and directories stored as binary trees.
/// </summary>
public sealed class XboxIso : IDisposable
{
    /// <summary>
    /// Offsets are in sectors of this size: sector 32 starts at byte 65536.
    /// </summary>
    private const int Sector = 2048;

    /// <summary>Where the game partition starts: an image of the partition alone, XGD2, XGD3.</summary>
    private static readonly long[] Partitions = { 0, 0xFD90000, 0x2080000 };

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");

    private readonly FileStream stream;
    private readonly long partition = -1;

    /// <summary>Every file on the disc, with its path from the root ("default.xex", "media/intro.wmv").</summary>
    public List<Entry> Files { get; } = new();

    public long TotalSize => Files.Sum(f => f.Size);

    public XboxIso(string path)
    {
        stream = File.OpenRead(path);
        try
        {
            // The offsets are tried in order, so a bare partition image (offset 0) is found first.
            // The length check makes sure all of sector 32 lies inside the file before its magic
            // is read.
            foreach (long start in Partitions)
                if (start + 33 * Sector <= stream.Length && ReadAt(start + 32 * Sector, Magic.Length).AsSpan().SequenceEqual(Magic))
                {
                    partition = start;
                    break;
                }
            if (partition < 0)
                throw new InvalidDataException("This file is not an Xbox disc image.");
            // The root directory's sector and byte size follow the magic as two 32-bit values.
            // BitConverter reads them in the machine's byte order.
            byte[] root = ReadAt(partition + 32 * Sector + Magic.Length, 8);
            ReadDirectory(BitConverter.ToUInt32(root, 0), BitConverter.ToUInt32(root, 4), "");
        }
        catch
        {
            // A constructor that throws returns no object to dispose, so the file is closed here
            // before rethrowing.
            stream.Dispose();
            throw;
        }
    }

    private byte[] ReadAt(long position, int length)
    {
        byte[] bytes = new byte[length];
        stream.Position = position;
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Walks one directory's tree: left subtree, the entry, right subtree.</summary>
    private void ReadDirectory(uint sector, uint size, string folder)
    {
        if (size == 0)
            return;
        byte[] table = ReadAt(partition + (long)sector * Sector, (int)size);

        void Visit(int at)
        {
            // An entry needs 14 header bytes before its name. A first word of 0xFFFF marks padding
            // at the end of a sector.
            if (at + 14 > table.Length || BitConverter.ToUInt16(table, at) == 0xFFFF)
                return;                                 // sector padding: no entry here
            // Links count 4-byte units, so link 5 means byte 20. Zero means no subtree, because
            // offset 0 always holds the tree's top entry.
            int left = BitConverter.ToUInt16(table, at) * 4, right = BitConverter.ToUInt16(table, at + 2) * 4;
            if (left > 0) Visit(left);
            uint start = BitConverter.ToUInt32(table, at + 4), length = BitConverter.ToUInt32(table, at + 8);
            string name = Encoding.ASCII.GetString(table, at + 14, table[at + 13]);
            // Attribute bit 0x10 marks a directory, whose start and length point to its own table.
            if ((table[at + 12] & 0x10) != 0)
                ReadDirectory(start, length, folder + name + "/");
            else
                Files.Add(new Entry(folder + name, partition + (long)start * Sector, length));
            if (right > 0) Visit(right);
        }
        Visit(0);
    }

    /// <summary>Part of one file, from an offset within it.</summary>
    public byte[] Read(Entry file, long offset, int length) => ReadAt(file.Start + offset, length);

    /// <summary>Writes every file under the target folder, with its folders; a name that would leave it is refused.</summary>
    public void ExtractTo(string targetFolder, IProgress<double> progress, CancellationToken token)
    {
        // The Max keeps an image of only empty files from dividing by zero.
        long done = 0, total = Math.Max(1, TotalSize);
        byte[] buffer = new byte[1 << 20];
        // The trailing separator stops a sibling such as "Game2" from passing the prefix check for
        // "Game".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetFolder)) + Path.DirectorySeparatorChar;
        progress.Report(0);
        foreach (Entry file in Files)
        {
            token.ThrowIfCancellationRequested();
            string path = Path.GetFullPath(Path.Combine(root, file.Path));
            // The check runs before any folder or file is created, so a refused name leaves
            // nothing behind.
            if (!path.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException($"The disc image names a file outside its folders: {file.Path}");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using FileStream output = File.Create(path);
            stream.Position = file.Start;
            // A zero-length file skips the loop and is left empty.
            for (long left = file.Size; left > 0;)
            {
                token.ThrowIfCancellationRequested();
                int n = (int)Math.Min(buffer.Length, left);
                stream.ReadExactly(buffer, 0, n);
                output.Write(buffer, 0, n);
                left -= n;
                done += n;
                progress.Report((double)done / total);
            }
        }
        progress.Report(1);
    }

    public void Dispose() => stream.Dispose();

    /// <summary>A file on the disc: its path, where it starts in the image, and its size.</summary>
    public sealed record Entry(string Path, long Start, long Size);
}
