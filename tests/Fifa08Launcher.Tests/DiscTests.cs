/*
 * Tests XboxIso, PesCrowd and PesNet on disc images built by Make.Iso in temporary folders. The
 * XboxIso tests list, read and extract files from an image whose partition starts at the XGD2
 * offset, and check that escaping paths, non-Xbox files and a cancelled token are refused. The PES
 * tests build their disc contents here: Adx makes noise sounds for the AFS archive cs.img, and
 * CvImg makes a nested container holding a paletted net for cv.img.
 */
using System.Buffers.Binary;
using System.Text;
using Fifa08Launcher;

namespace Fifa08Launcher.Tests;

/// <summary>The Xbox 360 disc images: FIFA 08's game files, and PES 6's crowd and net.</summary>
public class DiscTests
{
    /// <summary>
    /// Keeps every progress value in order, so a test can check the last one.
    /// </summary>
    private sealed class Seen : IProgress<double>
    {
        public readonly List<double> Reports = new();
        public void Report(double value) => Reports.Add(value);
    }

    [Fact]
    public void GameFilesAndFoldersComeOutOfAnXgd2Image()
    {
        string folder = Make.Folder(), image = Path.Combine(folder, "fifa08.iso"), target = Path.Combine(folder, "Game");
        // 5000 bytes counting 0 to 255 over and over, so a misplaced or missing byte shows in the
        // comparison.
        byte[] big = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // The partition sits at the XGD2 offset, and start 0 holds no magic in sector 32, so
        // XboxIso must move on to its second start.
        Make.Iso(image, 0xFD90000, ("default.xex", Encoding.ASCII.GetBytes("XEX2")), ("data0.big", big),
                 ("media/audio/crowd.sb", new byte[] { 1, 2, 3 }), ("media/intro.wmv", new byte[2048]));
        var progress = new Seen();

        using (var iso = new XboxIso(image))
        {
            // TotalSize sums every file: 5000 + 4 + 3 + 2048 = 7055 bytes.
            Assert.Equal(5000 + 4 + 3 + 2048, iso.TotalSize);
            Assert.Equal(Encoding.ASCII.GetBytes("XEX2"), iso.Read(iso.Files.Single(f => f.Path == "default.xex"), 0, 4));
            iso.ExtractTo(target, progress, CancellationToken.None);
        }

        Assert.Equal(big, File.ReadAllBytes(Path.Combine(target, "data0.big")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "media", "audio", "crowd.sb")));
        Assert.Equal(2048, new FileInfo(Path.Combine(target, "media", "intro.wmv")).Length);
        Assert.Equal("XEX2", File.ReadAllText(Path.Combine(target, "default.xex")));
        // ExtractTo ends with a report of 1 after its loop.
        Assert.Equal(1.0, progress.Reports[^1]);
    }

    [Fact]
    public void AnEntryNamedToLeaveTheGameFolderIsNotWritten()
    {
        string folder = Make.Folder(), image = Path.Combine(folder, "fifa08.iso");
        // Make.Iso turns the ".." part into a folder entry, so the disc lists ../outside.txt;
        // GetFullPath resolves it above the Game folder, and the prefix check throws before that
        // file is created.
        Make.Iso(image, 0, ("default.xex", new byte[10]), ("../outside.txt", new byte[] { 1 }));
        using var iso = new XboxIso(image);
        Assert.Throws<InvalidDataException>(() =>
            iso.ExtractTo(Path.Combine(folder, "Game"), new Seen(), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
    }

    [Fact]
    public void AFileThatIsNotAnXboxImageIsRefused()
    {
        string path = Path.Combine(Make.Folder(), "other.iso");
        // 200,000 zero bytes: too short for the XGD2 and XGD3 starts, and there is no magic at
        // start 0.
        File.WriteAllBytes(path, new byte[200_000]);
        Assert.Throws<InvalidDataException>(() => new XboxIso(path));
    }

    [Fact]
    public void ACancelledCopyStops()
    {
        string folder = Make.Folder(), image = Path.Combine(folder, "fifa08.iso");
        Make.Iso(image, 0, ("default.xex", new byte[10]));
        using var iso = new XboxIso(image);
        // An already cancelled token throws at the loop's first check, before any output file is
        // created.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            iso.ExtractTo(Path.Combine(folder, "Game"), new Seen(), new CancellationToken(true)));
        Assert.False(File.Exists(Path.Combine(folder, "Game", "default.xex")));
    }

    /// <summary>A 24 kHz stereo CRI ADX sound of noise.</summary>
    private static byte[] Adx(int samples, int seed)
    {
        const int blockSize = 18, dataOffset = 36;
        // Each 18-byte block holds 32 samples of one channel, so 3200 samples give 100 blocks per
        // channel and 36 + 200 × 18 = 3636 bytes in all.
        int blocks = (samples + 31) / 32;
        var adx = new byte[dataOffset + blocks * blockSize * 2];
        adx[0] = 0x80;
        adx[3] = dataOffset - 4;
        (adx[4], adx[5], adx[6], adx[7]) = (3, blockSize, 4, 2);
        BinaryPrimitives.WriteInt32BigEndian(adx.AsSpan(8), 24_000);
        BinaryPrimitives.WriteInt32BigEndian(adx.AsSpan(12), samples);
        BinaryPrimitives.WriteUInt16BigEndian(adx.AsSpan(16), 500);
        var random = new Random(seed);
        for (int b = 0; b < blocks * 2; b++)
        {
            adx[dataOffset + b * blockSize + 1] = 64;                 // scale
            random.NextBytes(adx.AsSpan(dataOffset + b * blockSize + 2, blockSize - 2));
        }
        return adx;
    }

    [Fact]
    public void PesCrowdIsMadeFromTheCrowdSoundsOfCsImg()
    {
        string folder = Make.Folder(), image = Path.Combine(folder, "pes6.iso");
        var sounds = new byte[411][];
        for (int i = 0; i < sounds.Length; i++)
            sounds[i] = i is 210 or 260 or 310 or 410 ? Adx(3200, i) : new byte[4];
        Make.Iso(image, 0, ("cs.img", Make.Afs(sounds)));

        PesCrowd.Build(image, folder);

        // four sounds of 3200 frames joined by three 2400-frame crossfades, then doubled to 48 kHz
        byte[] crowd = File.ReadAllBytes(PesCrowd.OutputPath(folder));
        // 4 × 3200 − 3 × 2400 = 5600 frames, doubled to 11200, times two channels and two bytes a
        // sample gives 44800 bytes.
        Assert.Equal((4 * 3200 - 3 * 2400) * 2 * 2 * 2, crowd.Length);
        Assert.Contains(crowd, b => b != 0);
    }

    [Fact]
    public void PesCrowdRefusesADiscWithoutCsImg()
    {
        string folder = Make.Folder(), image = Path.Combine(folder, "other.iso");
        Make.Iso(image, 0, ("default.xex", new byte[10]));
        Assert.Throws<InvalidDataException>(() => PesCrowd.Build(image, folder));
    }

    /// <summary>cv.img: its 7th entry a container whose 5th child holds a 256 x 256 paletted net.</summary>
    private static byte[] CvImg()
    {
        // A 16-byte header, a 256-colour palette of four bytes each, then one byte per pixel.
        var net = new byte[16 + 1024 + 65536];
        Encoding.ASCII.GetBytes("WE00").CopyTo(net, 0);
        (net[7], net[8], net[10]) = (8, 1, 1);                        // 8-bit, 256 x 256
        net.AsSpan(20, 4).Fill(255);                                  // colour 1: opaque white; 0: see-through
        // A grid: every eighth row and column is opaque colour 1, and the rest is see-through.
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
                net[16 + 1024 + y * 256 + x] = (byte)(x % 8 == 0 || y % 8 == 0 ? 1 : 0);
        byte[][] children = { new byte[16], new byte[16], new byte[16], new byte[16], net };
        foreach (byte[] child in children[..4]) child.AsSpan().Fill(0xAA);

        var container = new MemoryStream();
        // A big-endian count of five, then four zero bytes, come before the 12-byte entries.
        container.Write(new byte[] { 0, 0, 0, 5, 0, 0, 0, 0 });
        // The first child starts after the 8-byte header and five 12-byte entries, at byte 68.
        int at = 8 + 5 * 12;
        foreach (byte[] child in children)
        {
            var entry = new byte[12];
            BinaryPrimitives.WriteInt32BigEndian(entry, at);
            BinaryPrimitives.WriteInt32BigEndian(entry.AsSpan(4), child.Length);
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(8), 0xFFFFFFF0);
            container.Write(entry);
            at += child.Length;
        }
        foreach (byte[] child in children) container.Write(child);
        // Six 4-byte entries come first, so the container is the seventh.
        return Make.Afs(new byte[4], new byte[4], new byte[4], new byte[4], new byte[4], new byte[4], container.ToArray());
    }

    [Fact]
    public void PesNetGoesIntoData7AndIsRemovedAgain()
    {
        string folder = Make.Folder(), image = Path.Combine(folder, "pes6.iso");
        Make.Iso(image, 0, ("cv.img", CvImg()));
        var goalNet = new byte[64 + 128 * 1024];
        // A big-endian 64 at byte 40 gives where the data start, as Make.Dxt1 writes at 0x28; each
        // name in PesNet.Files gets this same file in data0.big.
        BinaryPrimitives.WriteInt32BigEndian(goalNet.AsSpan(40), 64);
        Make.Big(folder, "data0.big", PesNet.Files.Select(name => (name, goalNet)).ToArray());

        Assert.False(PesNet.IsOn(folder));
        PesNet.Build(image, folder);
        Assert.True(PesNet.IsOn(folder));
        var written = Make.Read(Path.Combine(folder, "data7.big"));
        Assert.Equal(PesNet.Files, written.Keys);
        Assert.NotEqual(goalNet, written[PesNet.Files[0]]);

        // Removing the only entries leaves data7.big empty, so it is deleted.
        PesNet.Remove(folder);
        Assert.False(PesNet.IsOn(folder));
        Assert.False(File.Exists(Path.Combine(folder, "data7.big")));
    }
}
