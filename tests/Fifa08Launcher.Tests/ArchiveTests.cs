/*
 * Checks BigArchive and NetTexture.WriteMod on small archives made with Make.Big and read back
 * with Make.Read, each test in its own temporary folder. Written entries come back in order with a
 * .bh file beside the .big, RefPack-packed entries are expanded, a headerless file is refused, and
 * Find prefers data7.big over data0.big unless mods are left out.
 */
using System.Text;
using Fifa08Launcher;

namespace Fifa08Launcher.Tests;

public class ArchiveTests
{
    [Fact]
    public void WrittenArchiveReadsBackItsFilesInOrder()
    {
        string folder = Make.Folder();
        Make.Big(folder, "data7.big", ("data/a.rx2", Encoding.ASCII.GetBytes("first")), ("data/b.rx2", new byte[100]));
        string archive = Path.Combine(folder, "data7.big");
        Assert.Equal(new[] { "data/a.rx2", "data/b.rx2" }, BigArchive.Entries(archive).Select(e => e.Name));
        Assert.Equal("first", Encoding.ASCII.GetString(Make.Read(archive)["data/a.rx2"]));
        Assert.Equal(100, Make.Read(archive)["data/b.rx2"].Length);
        Assert.True(File.Exists(Path.Combine(folder, "data7.bh")));
    }

    [Fact]
    public void ReadUndoesRefPackCompression()
    {
        string folder = Make.Folder();
        // four literal bytes "abca", then five bytes copied from three back, then the end
        byte[] packed = { 0x10, 0xFB, 0, 0, 9, 0xE0, (byte)'a', (byte)'b', (byte)'c', (byte)'a', 0x08, 0x02, 0xFC };
        Make.Big(folder, "data0.big", ("packed", packed));
        Assert.Equal("abcabcabc", Encoding.ASCII.GetString(BigArchive.Find(folder, "packed")!));
    }

    [Fact]
    public void NotABigArchiveIsRefused()
    {
        string path = Path.Combine(Make.Folder(), "data0.big");
        // Sixty-four zero bytes carry no archive header, so Entries throws rather than listing
        // nothing.
        File.WriteAllBytes(path, new byte[64]);
        Assert.Throws<InvalidDataException>(() => BigArchive.Entries(path));
    }

    [Fact]
    public void FindTakesData7FirstUnlessModsAreLeftOut()
    {
        string folder = Make.Folder();
        // The differing case of Data/Net.rx2 shows that Find matches names without regard to case.
        Make.Big(folder, "data0.big", ("Data/Net.rx2", Encoding.ASCII.GetBytes("game")));
        Make.Big(folder, "data7.big", ("data/net.rx2", Encoding.ASCII.GetBytes("mod")));
        Assert.Equal("mod", Encoding.ASCII.GetString(BigArchive.Find(folder, "data/net.rx2")!));
        Assert.Equal("game", Encoding.ASCII.GetString(BigArchive.Find(folder, "data/net.rx2", false)!));
        Assert.Null(BigArchive.Find(folder, "data/ball.rx2"));
    }

    [Fact]
    public void NetTexturesGoIntoData7BesideOtherModsAndComeOutAgain()
    {
        string folder = Make.Folder(), archive = Path.Combine(folder, "data7.big");
        Make.Big(folder, "data7.big", ("data/other.rx2", new byte[] { 7 }));
        // Eight one-byte textures, each holding its own index, so each entry can be matched to the
        // texture written for it.
        byte[][] textures = Enumerable.Range(0, 8).Select(n => new byte[] { (byte)n }).ToArray();

        NetTexture.WriteMod(folder, textures);
        var written = Make.Read(archive);
        // Nine entries: the eight net textures plus data/other.rx2, which WriteMod keeps.
        Assert.Equal(9, written.Count);
        Assert.Equal(new byte[] { 5 }, written[NetTexture.FileName(5)]);

        // Null removes the net textures again but leaves the other mod in place.
        NetTexture.WriteMod(folder, null!);
        Assert.Equal(new[] { "data/other.rx2" }, Make.Read(archive).Keys);

        // Without the other mod, adding then removing the nets leaves nothing, so data7.big and
        // its .bh file are both deleted.
        File.Delete(archive);
        NetTexture.WriteMod(folder, textures);
        NetTexture.WriteMod(folder, null!);
        Assert.False(File.Exists(archive));
        Assert.False(File.Exists(Path.Combine(folder, "data7.bh")));
    }
}
