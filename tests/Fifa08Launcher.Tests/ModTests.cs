/*
 * Checks the referee kit, pitch and scoreboard colour mods against small archives built in a
 * temporary folder, with no window involved. Each test puts source pictures into data0.big, writes
 * a mod with a chosen colour, and reads data7.big back to see which entries it holds and how their
 * colours changed. Setting the choice back to 0 must remove the mod's entry while leaving any
 * other entry in data7.big where it was, and must delete the archive once nothing is left.
 */
using System.Buffers.Binary;
using System.Text;
using Fifa08Launcher;

namespace Fifa08Launcher.Tests;

/// <summary>The picture mods that run without a window: referee kit, pitch, scoreboard colour.</summary>
public class ModTests
{
    /// <summary>
    /// Colours are 16-bit RGB565, so each Dark or Off variant differs only slightly from its
    /// partner and stays in the same hue.
    /// </summary>
    private const ushort Red = 0xF800, DarkRed = 0xE000, White = 0xFFFF, OffWhite = 0xFFDE;

    /// <summary>
    /// Red is the top five bits and blue the bottom five, so Red (0xF800) gives R = 31 and B = 0,
    /// and a recoloured pixel counts as blue when B &gt; R.
    /// </summary>
    private static int R(ushort c) => c >> 11;
    private static int B(ushort c) => c & 31;

    /// <summary>A referee kit: one colour map raster, its blocks stored big-endian.</summary>
    private static byte[] Kit(params (ushort C0, ushort C1)[] blocks)
    {
        // The 256-byte header is followed by one 8-byte DXT1 block per pair, with two colour
        // endpoints and four zero index bytes.
        var rx2 = new byte[256 + blocks.Length * 8];
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(32), 1);      // rasters
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(40), 256);    // block data
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(48), 64);     // raster table
        // Sets the length of the block data, 8 bytes per block, in the single raster entry.
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(64 + 8), (uint)blocks.Length * 8);
        BinaryPrimitives.WriteUInt32BigEndian(rx2.AsSpan(64 + 20), 0x10011);
        Encoding.ASCII.GetBytes("referee_cm.Raster").CopyTo(rx2, 96);
        for (int i = 0; i < blocks.Length; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(rx2.AsSpan(256 + i * 8), blocks[i].C0);
            BinaryPrimitives.WriteUInt16BigEndian(rx2.AsSpan(258 + i * 8), blocks[i].C1);
        }
        return rx2;
    }

    [Fact]
    public void RefereeKitIsPaintedIntoData7AndTakenOutWithOriginal()
    {
        string folder = Make.Folder(), archive = Path.Combine(folder, "data7.big");
        const string referee = "data/sceneassets/kit/kit_6001_5_0.rx2";
        // The second kit has a different file name, so a correct mod copies only the referee kit
        // into data7.big.
        Make.Big(folder, "data0.big", (referee, Kit((Red, DarkRed), (Red, DarkRed), (White, OffWhite))),
                                      ("data/sceneassets/kit/kit_0001_0_0.rx2", Kit((Red, DarkRed))));

        RefereeKit.WriteMod(folder, 3);                                  // blue
        var written = Make.Read(archive);
        Assert.Equal(new[] { referee }, written.Keys);
        ushort main = BinaryPrimitives.ReadUInt16BigEndian(written[referee].AsSpan(256));
        Assert.True(B(main) > R(main), "the main colour turns blue");
        // The third block starts at 256 + 2 × 8 and is white, which must survive untouched while
        // the red blocks are recoloured.
        Assert.Equal(White, BinaryPrimitives.ReadUInt16BigEndian(written[referee].AsSpan(256 + 16)));

        RefereeKit.WriteMod(folder, 0);
        // The referee kit was the archive's only entry, so choosing 0 deletes the file rather than
        // leaving it empty.
        Assert.False(File.Exists(archive));
    }

    [Fact]
    public void PitchColoursAreRecolouredAndTheLinesLeftAsTheyShip()
    {
        string folder = Make.Folder(), archive = Path.Combine(folder, "data7.big");
        const string colour = "data/sceneassets/pitch/pitchcolor_0_textures.rx2";
        const ushort Grass = 0x3E08, DarkGrass = 0x2C04;
        Make.Big(folder, "data0.big", (colour, Make.Dxt1(8, 8, (Grass, DarkGrass), (Grass, DarkGrass), (Grass, DarkGrass), (Grass, DarkGrass))),
                                      ("data/sceneassets/pitch/pitch_common_textures.rx2", Make.Dxt1(4, 4, (White, OffWhite))));
        // A ball entry already in data7.big must stay in place next to the pitch entry.
        Make.Big(folder, "data7.big", ("data/sceneassets/ball/ball_0_textures.rx2", new byte[] { 1 }));

        BallTexture.WritePitchMod(folder, 1);                            // ice
        var written = Make.Read(archive);
        // The pitch_common lines texture is not copied, and the existing ball entry stays first.
        Assert.Equal(new[] { "data/sceneassets/ball/ball_0_textures.rx2", colour }, written.Keys);
        Assert.True(B(Make.Color(written[colour], 3)) > R(Make.Color(written[colour], 3)), "the grass turns icy blue");

        BallTexture.WritePitchMod(folder, 0);
        // The ball entry is still there, so the archive is kept with just that entry.
        Assert.Equal(new[] { "data/sceneassets/ball/ball_0_textures.rx2" }, Make.Read(archive).Keys);
    }

    [Fact]
    public void ScoreboardColourGoesIntoData7BesideAnotherModAndOriginalTakesItOut()
    {
        string folder = Make.Folder(), archive = Path.Combine(folder, "data7.big");
        const string board = "data/sceneassets/scoreboard/scoreboard_textures.rx2";
        Make.Big(folder, "data0.big", (board, Make.Dxt1(8, 8, (Red, DarkRed), (Red, DarkRed), (Red, DarkRed), (White, OffWhite))));
        Make.Big(folder, "data7.big", ("data/sceneassets/ball/ball_0_textures.rx2", new byte[] { 1 }));
        // The colour is looked up by name, so the test does not depend on where Blue sits in the
        // list.
        int blue = Array.FindIndex(Scoreboard.Colors, c => c.Name == "Blue");

        Scoreboard.WriteMod(folder, blue, "", "");
        var written = Make.Read(archive);
        Assert.Equal(2, written.Count);
        Assert.True(B(Make.Color(written[board], 0)) > R(Make.Color(written[board], 0)), "the main colour turns blue");
        // The fourth colour was white in the source and must stay white.
        Assert.Equal(White, Make.Color(written[board], 3));

        Scoreboard.WriteMod(folder, 0, "", "");
        Assert.Equal(new[] { "data/sceneassets/ball/ball_0_textures.rx2" }, Make.Read(archive).Keys);
    }

    [Fact]
    public void AMissingScoreboardPictureIsReported()
    {
        string folder = Make.Folder();
        // Choice 0 still throws, so the picture path is checked even when no colour is chosen.
        var error = Assert.Throws<FileNotFoundException>(() => Scoreboard.WriteMod(folder, 0, Path.Combine(folder, "logo.png"), ""));
        Assert.Contains("logo.png", error.Message);
    }
}
