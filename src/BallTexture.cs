using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fifa08Launcher;

/// <summary>
/// Recolours the ball by tinting its DXT1 blocks in place: each block's two 5-6-5 endpoint colours
/// are multiplied by the chosen colour, so the ball's shading survives. Themes paint colour bands
/// instead, and a picture is encoded over the texture. Also holds the pitch colour themes.
/// Everything else in the mod archive is put back the way it was.
/// </summary>
public static class BallTexture
{
    /// <summary>The ball colours offered. The first undoes the mod; reserved values mark the themes and the picture.</summary>
    public static readonly (string Name, byte R, byte G, byte B)[] Colors =
    {
        ("Original", 255, 255, 255), ("Red", 235, 40, 40), ("Orange", 255, 140, 20),
        ("Yellow", 255, 225, 30), ("Green", 40, 200, 70), ("Blue", 40, 110, 255),
        ("Purple", 150, 60, 230), ("Pink", 255, 105, 180), ("Black", 60, 60, 60),
        ("Rainbow", 0, 0, 0), ("Gold", 255, 196, 40), ("Silver", 205, 210, 220),
        ("Chrome", 0, 0, 1), ("My picture...", 0, 0, 2), ("Christmas", 0, 0, 3),
    };

    /// <summary>
    /// The pitch lines texture. IsPitch matches it, so WritePitchMod drops any copy of it from
    /// data7.big, but it is skipped when the originals are read. The lines are therefore never
    /// recoloured.
    /// </summary>
    private const string PitchLines = "data/sceneassets/pitch/pitch_common_textures.rx2";

    /// <summary>
    /// The range check comes first, so a saved index outside the list returns false instead of
    /// throwing.
    /// </summary>
    public static bool IsPicture(int color) =>
        color >= 0 && color < Colors.Length && Colors[color] is (_, 0, 0, 2);

    private static bool IsChristmas(byte r, byte g, byte b) => r == 0 && g == 0 && b == 3;

    /// <summary>Rainbow is marked by (0,0,0).</summary>
    private static bool IsRainbow(byte r, byte g, byte b) => r == 0 && g == 0 && b == 0;

    /// <summary>Chrome is marked by (0,0,1) and painted in four colour bands.</summary>
    private static bool IsChrome(byte r, byte g, byte b) => r == 0 && g == 0 && b == 1;

    /// <summary>A fully saturated colour for a hue, wrapping around at 1.</summary>
    private static (byte R, byte G, byte B) Hue(double h)
    {
        // (h % 1 + 1) % 1 brings a negative h into [0, 1), and the factor 6 picks one of six
        // sectors. For example, h = 0.25 gives 1.5, so s = 1 and f = 0.5, which returns (127, 255,
        // 0).
        h = (h % 1 + 1) % 1 * 6;
        int s = (int)h;
        double f = h - s;
        byte up = (byte)(255 * f), down = (byte)(255 * (1 - f));
        return s switch
        {
            0 => (255, up, 0), 1 => (down, 255, 0), 2 => (0, 255, up),
            3 => (0, down, 255), 4 => (up, 0, 255), _ => (255, 0, down),
        };
    }

    /// <summary>Byte offset of a block in the tiled block layout, for a row of the given number of blocks.</summary>
    private static int TiledOffset(int x, int y, int width)
    {
        // The row length is rounded up to a multiple of 32 blocks (40 becomes 64). Each group of
        // 32 x 32 blocks then starts 1024 bytes after the previous one (the << 10).
        int w = width + 31 & ~31;
        int macro = (x >> 5) + (y >> 5) * (w >> 5) << 10;
        int m = (x & 7) + ((y & 6) << 2) << 3;
        int a = macro + ((m & ~15) << 1) + (m & 15) + ((y & 8) << 6) + ((y & 1) << 4);
        return ((a & ~511) << 3) + ((a & 448) << 2) + (a & 63) + ((y & 16) << 7)
            + ((((y & 8) >> 2) + (x >> 3) & 3) << 6);
    }

    /// <summary>
    /// This matches every ball_*_textures.rx2 under the ball folder, ignoring case.
    /// </summary>
    private static bool IsBall(string name) =>
        name.StartsWith("data/sceneassets/ball/ball_", StringComparison.OrdinalIgnoreCase)
        && name.EndsWith("_textures.rx2", StringComparison.OrdinalIgnoreCase);

    /// <summary>The vanilla copies: each name once, from its lowest numbered archive.</summary>
    private static List<(string Name, string Archive, BigArchive.Entry Entry)> Originals(string dataFolder)
    {
        // The set ignores case, so a name that appears in two archives is taken once. Archives are
        // walked from data0 upwards, so the lowest numbered one wins. data7.big, which WriteMod
        // rewrites, is never read here.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string, string, BigArchive.Entry)>();
        for (int archive = 0; archive <= 6; archive++)
        {
            string big = Path.Combine(dataFolder, $"data{archive}.big");
            if (!File.Exists(big)) continue;
            foreach (BigArchive.Entry entry in BigArchive.Entries(big))
                if (IsBall(entry.Name) && seen.Add(entry.Name))
                    result.Add((entry.Name, big, entry));
        }
        return result;
    }

    /// <summary>
    /// Reads a big-endian 32-bit word, so at + 4 must be within the array.
    /// </summary>
    private static uint Be(byte[] b, int at) =>
        ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

    /// <summary>
    /// Recolours a texture's 5-6-5 blocks in place: multiplied by the colour, or, for Rainbow, Chrome
    /// and Christmas, painted in bands across the width. Returns false for formats we do not touch.
    /// </summary>
    internal static bool Tint(byte[] rx2, byte r, byte g, byte b)
    {
        // Themed: banded colours rather than a tint. Chrome's sweep is red, yellow, green, blue.
        if (IsChrome(r, g, b))
            return Banded(rx2, x => ChromeColors[(int)(x * 4) % 4]);
        // x * 8 % 4 runs the four colours twice across the width. For example, x = 0.5 gives 4 % 4
        // = 0, which is red again.
        if (IsChristmas(r, g, b))
            return Banded(rx2, x => ChristmasColors[(int)(x * 8) % 4]);
        // Rainbow goes round the hue circle three times across the width (Hue(3x)). Any other
        // colour is multiplied into the existing endpoints.
        return IsRainbow(r, g, b) ? Banded(rx2, x => Hue(3.0 * x)) : Recolor(rx2, c => Mul(c, r, g, b));
    }

    /// <summary>Chooses the banded colour for a fraction along the width.</summary>
    private static Func<double, (byte R, byte G, byte B)> painter = Hue;

    /// <summary>
    /// The colour function is stored in painter, and Recolor reads painter only when it is given a
    /// null map.
    /// </summary>
    private static bool Banded(byte[] rx2, Func<double, (byte R, byte G, byte B)> colorAt)
    {
        painter = colorAt;
        return Recolor(rx2, null);
    }

    internal static bool Recolor(byte[] rx2, Func<int, int>? map)
    {
        // Find the block data through the chunk markers: the format is in the low 6 bits of the
        // second header word, width and height in 13-bit fields of the third.
        var offsets = new List<int>();
        // Chunk markers are only searched for in the first 4096 bytes, in steps of 4. Requiring at
        // + 32 means the header words read below always lie inside the array.
        byte[] marker = { 0xFF, 0xFF, 0, 0, 0xFF, 0xFF, 0, 0 };
        for (int at = 0; at + 32 <= Math.Min(rx2.Length, 4096); at += 4)
            if (rx2.AsSpan(at, 8).SequenceEqual(marker)) offsets.Add(at + 8);
        // A file with no marker is left alone, and the false return keeps it out of the mod.
        if (offsets.Count == 0) return false;
        int h0 = offsets[0];
        if ((Be(rx2, h0 + 4) & 63) != 18u) return false;  // not 565
        bool swapped = (Be(rx2, h0 + 4) >> 6 & 3) == 1u;  // the chunk stores its pixel bytes swapped
        // The sizes are stored minus one: a field holding 255 means 256 pixels.
        int width = (int)(Be(rx2, h0 + 8) & 0x1FFF) + 1;
        int height = (int)(Be(rx2, h0 + 8) >> 13 & 0x1FFF) + 1;
        // The block data offset is read from byte 40 of the file, not from the chunk header.
        int data = (int)Be(rx2, 40);
        // Each block is 8 bytes and covers 4 x 4 pixels, counted as at least 32 blocks each way.
        // The extra half added to end covers the smaller mip levels. For 256 x 256 that is 64 * 64
        // * 8 = 32768 bytes plus 16384. For 64 x 64 the 16 blocks are raised to 32, giving 8192 +
        // 4096 bytes.
        int size = Math.Max(width / 4, 32) * Math.Max(height / 4, 32) * 8;
        int end = Math.Min(rx2.Length, data + size + size / 2);
        // data <= 0 also rejects an offset word above int.MaxValue, which turns negative in the
        // cast.
        if (data <= 0 || data >= end) return false;
        if (map != null)
        {
            // A plain map needs no layout: every 8-byte block up to end is mapped in file order,
            // mip levels included.
            for (int at = data; at + 8 <= end; at += 8)
                MapBlock(rx2, at, swapped, map);
            return true;
        }
        // Banded: each block is painted once with its column's colour; blocks the layout does not
        // reach are painted afterwards.
        var tinted = new bool[(end - data) / 8];
        int cols = width / 4;
        for (int by = 0, n = height / 4; by < n; by++)
            for (int bx = 0; bx < cols; bx++)
            {
                // Rows narrower than 32 blocks are stored linearly. Wider rows use the tiled
                // layout.
                int at = data + (cols >= 32 ? TiledOffset(bx, by, cols) : (by * cols + bx) * 8);
                // Tiled offsets can land past the end of the file, and those blocks are skipped.
                if (at + 8 > end || tinted[(at - data) / 8])
                    continue;
                // bx / cols always lies in [0, 1), the range every painter expects.
                var (cr, cg, cb) = painter((double)bx / cols);
                TintBlock(rx2, at, swapped, cr, cg, cb);
                tinted[(at - data) / 8] = true;
            }
        for (int i = 0; i < tinted.Length; i++)
            if (!tinted[i])
            {
                // Leftover blocks (mip levels and padding) cycle through the colours every 64
                // blocks. For example, block 96 gets painter(0.5).
                var (cr, cg, cb) = painter(i / 64.0 % 1);
                TintBlock(rx2, data + i * 8, swapped, cr, cg, cb);
            }
        return true;
    }

    /// <summary>Tints one 8-byte block by the colour.</summary>
    private static void TintBlock(byte[] d, int at, bool swap, byte r, byte g, byte b) =>
        MapBlock(d, at, swap, c => Mul(c, r, g, b));

    /// <summary>
    /// Runs one block's two endpoint colours through whatever the caller says, keeping the block's
    /// mode: when the mapped colours change order they are swapped and the 2-bit indices remapped.
    /// </summary>
    private static void MapBlock(byte[] d, int at, bool swap, Func<int, int> map)
    {
        // The chunk stores its pixel bytes reversed, so a 5-6-5 value is read and written with its
        // two bytes in the other order and the arithmetic is otherwise untouched.
        int U16(int r) => swap ? d[r] << 8 | d[r + 1] : d[r] | d[r + 1] << 8;
        // Writes with the same byte order that U16 reads.
        void Put16(int s, int v)
        {
            if (swap) (d[s], d[s + 1]) = ((byte)(v >> 8), (byte)v);
            else (d[s], d[s + 1]) = ((byte)v, (byte)(v >> 8));
        }
        int c0 = U16(at), c1 = U16(at + 2);
        // With c0 <= c1 the block is in three-colour mode instead, where index 3 is not a blend.
        bool opaque = c0 > c1;  // DXT1: c0 > c1 means four opaque colours
        int n0 = map(c0), n1 = map(c1);
        // An opaque block must keep c0 > c1 and a three-colour block c0 <= c1, otherwise the game
        // would decode it in the other mode. If the mapping reversed the order, the endpoints are
        // swapped below.
        bool flip = opaque ? n0 < n1 : n0 > n1;
        // Equal endpoints would turn an opaque block into a three-colour one, so they are moved
        // one apart. 65535 cannot go up, so n1 goes down instead. flip is already false in this
        // case.
        if (opaque && n0 == n1) { if (n0 < 65535) n0++; else n1--; }
        if (flip)
        {
            (n0, n1) = (n1, n0);
            // The sixteen 2-bit indices span two 16-bit words, stored in the same byte order as
            // the colours.
            uint bits = (uint)(U16(at + 4) | U16(at + 6) << 16), v = 0;
            for (int i = 0; i < 16; i++)
            {
                uint q = bits >> 2 * i & 3;
                // Swapping the endpoints swaps indices 0 and 1. In opaque mode, 2 and 3 are the
                // two blends and swap as well. In three-colour mode, 2 is the midpoint and 3 is
                // the special entry, and both stay as they are.
                uint o = q switch { 0 => 1u, 1 => 0u, 2 => opaque ? 3u : 2u, _ => opaque ? 2u : 3u };
                v |= o << 2 * i;
            }
            Put16(at + 4, (int)(v & 0xFFFF));
            Put16(at + 6, (int)(v >> 16));
        }
        Put16(at, n0);
        Put16(at + 2, n1);
    }

    /// <summary>One 5-6-5 colour times a colour, channel by channel, rounded.</summary>
    private static int Mul(int c, byte r, byte g, byte b)
    {
        int r5 = c >> 11 & 31, g6 = c >> 5 & 63, b5 = c & 31;
        // Adding 127 before dividing by 255 rounds to the nearest value. 255 leaves a channel
        // unchanged, and 31 * 255 stays 31, so fields never overflow. For example, red 20 times
        // 235 gives (4700 + 127) / 255 = 18.
        return ((r5 * r + 127) / 255 << 11) | ((g6 * g + 127) / 255 << 5) | (b5 * b + 127) / 255;
    }

    /// <summary>The four colours Chrome sweeps across the ball: red, yellow, green, blue.</summary>
    private static readonly (byte R, byte G, byte B)[] ChromeColors =
        { (219, 68, 55), (244, 180, 0), (15, 157, 88), (66, 133, 244) };

    private static readonly (byte R, byte G, byte B)[] ChristmasColors =
        { (215, 30, 40), (255, 255, 255), (20, 150, 60), (255, 255, 255) };

    /// <summary>
    /// Rebuilds data7.big: every entry that is not a ball is kept, the old ball entries are
    /// dropped, and the chosen balls are added. Colour 0, or an index outside the list, only
    /// removes the ball entries.
    /// </summary>
    public static void WriteMod(string dataFolder, int color, string picturePath = "")
    {
        string path = Path.Combine(dataFolder, "data7.big");
        var entries = new List<(string Name, byte[] Content)>();
        // The kept entries are read into memory before the same file is overwritten.
        if (File.Exists(path))
            foreach (BigArchive.Entry entry in BigArchive.Entries(path))
                if (!IsBall(entry.Name))
                    entries.Add((entry.Name, BigArchive.Read(path, entry)));
        if (IsPicture(color))
        {
            if (!File.Exists(picturePath))
                throw new FileNotFoundException("The ball picture was not found: " + picturePath);
            var picture = new BitmapImage();
            picture.BeginInit();
            // OnLoad reads the whole picture now, so the file is not held open. Freeze lets it be
            // used off the creating thread.
            picture.CacheOption = BitmapCacheOption.OnLoad;
            picture.UriSource = new Uri(picturePath);
            picture.EndInit();
            picture.Freeze();
            foreach ((string name, string archive, BigArchive.Entry entry) in Originals(dataFolder))
            {
                byte[] content = BigArchive.Read(archive, entry);
                // A ball that Encode refuses is left out of the mod, so the game's own copy is
                // used for it.
                try { entries.Add((name, NetTexture.Encode(content, picture, 163840))); } catch (InvalidDataException) { }
            }
        }
        else if (color > 0 && color < Colors.Length)
        {
            (_, byte r, byte g, byte b) = Colors[color];
            foreach ((string name, string archive, BigArchive.Entry entry) in Originals(dataFolder))
            {
                byte[] content = BigArchive.Read(archive, entry);
                // Textures Tint does not handle are not added, and the game's own copy stays in
                // use.
                if (Tint(content, r, g, b))
                    entries.Add((name, content));
            }
        }
        // With nothing left to write, the mod archive and its .bh file are removed.
        if (entries.Count == 0)
        {
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".bh"));
            return;
        }
        BigArchive.Write(path, entries);
    }

    // ===================== the pitch colour ===============================================

    private static bool IsPitch(string name) =>
        name.Equals(PitchLines, StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("data/sceneassets/pitch/pitchcolor_", StringComparison.OrdinalIgnoreCase)
        && name.EndsWith("_textures.rx2", StringComparison.OrdinalIgnoreCase);

    /// <summary>An icy blue that keeps the patch's lightness.</summary>
    private static int Ice(int c)
    {
        // Channels are expanded to 0-255 and a lightness is taken from them. t goes from 0 at
        // lightness 20 to 1 at 130. For example, lightness 75 gives t = 0.5 and the colour (145,
        // 190, 242.5) before packing back to 5-6-5.
        double r = (c >> 11 & 31) * 255 / 31.0, g = (c >> 5 & 63) * 255 / 63.0, b = (c & 31) * 255 / 31.0;
        double t = Math.Clamp((0.3 * r + 0.59 * g + 0.11 * b - 20) / 110, 0, 1);
        double iceR = 90 + 110 * t, iceG = 150 + 80 * t, iceB = 230 + 25 * t;
        return ((int)(iceR * 31 / 255 + .5) << 11) | ((int)(iceG * 63 / 255 + .5) << 5) | (int)(iceB * 31 / 255 + .5);
    }

    private static int Bright(int c)
    {
        double r = (c >> 11 & 31) * 255 / 31.0, g = (c >> 5 & 63) * 255 / 63.0, b = (c & 31) * 255 / 31.0;
        // A grey from 150 to 250, following the same lightness ramp as Ice.
        double t = 150 + 100 * Math.Clamp((0.3 * r + 0.59 * g + 0.11 * b - 20) / 110, 0, 1);
        return ((int)(t * 31 / 255 + .5) << 11) | ((int)(t * 63 / 255 + .5) << 5) | (int)(t * 31 / 255 + .5);
    }

    /// <summary>
    /// The same recolour-in-place the ball uses, aimed at the pitch colour textures: theme 1 is ice,
    /// any other theme above 0 is bright, and 0 takes the pitch mod out. The plain
    /// "pitch_common_textures" (the lines) is left as the game ships it.
    /// </summary>
    public static void WritePitchMod(string dataFolder, int theme)
    {
        string path = Path.Combine(dataFolder, "data7.big");
        var entries = new List<(string Name, byte[] Content)>();
        if (File.Exists(path))
            foreach (BigArchive.Entry entry in BigArchive.Entries(path))
                if (!IsPitch(entry.Name))
                    entries.Add((entry.Name, BigArchive.Read(path, entry)));
        if (theme > 0)
        {
            // each name once, from its lowest numbered archive, like the ball.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int archive = 0; archive <= 6; archive++)
            {
                string big = Path.Combine(dataFolder, $"data{archive}.big");
                if (!File.Exists(big)) continue;
                foreach (BigArchive.Entry entry in BigArchive.Entries(big))
                {
                    // The lines texture is skipped before done.Add, so only the colour textures
                    // are recoloured.
                    if (!IsPitch(entry.Name) || entry.Name.Equals(PitchLines, StringComparison.OrdinalIgnoreCase)
                        || !done.Add(entry.Name)) continue;
                    byte[] content = BigArchive.Read(big, entry);
                    // Theme 1 is ice. Every other theme above 0 is bright.
                    if (Recolor(content, theme == 1 ? Ice : Bright))
                        entries.Add((entry.Name, content));
                }
            }
        }
        if (entries.Count == 0)
        {
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".bh"));
            return;
        }
        BigArchive.Write(path, entries);
    }
}
