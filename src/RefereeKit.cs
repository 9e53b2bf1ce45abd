using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fifa08Launcher;

/// <summary>Recolours the match officials' kit in FIFA 08's own files.</summary>
/// <remarks>
/// The most common colour of each colour map is taken as the kit's main colour. Every
/// colour close to it is moved to the chosen colour by the same offset, and everything
/// else — the badge, the stripe, the numbers — is left untouched. The colours are
/// rewritten inside the compressed blocks, and the changed files go into data7.big.
/// </remarks>
public static class RefereeKit
{
    /// <summary>The colours on offer; the first leaves the kit as it is.</summary>
    public static readonly (string Name, byte R, byte G, byte B)[] Colors =
    {
        ("Original", 0x00, 0x00, 0x00),
        ("Pink", 0xF5, 0x5A, 0xAA),
        ("Red", 0xD2, 0x1E, 0x23),
        ("Blue", 0x23, 0x50, 0xC8),
        ("Sky blue", 0x5A, 0xAF, 0xEB),
        ("Green", 0x28, 0xAA, 0x46),
        ("Orange", 0xF5, 0x82, 0x14),
        ("Purple", 0x7D, 0x37, 0xBE),
        ("Gold", 0xE1, 0xB4, 0x3C),
        ("White", 0xF0, 0xF0, 0xF0),
        ("Black", 0x19, 0x19, 0x1C),
    };

    private static readonly Regex Name = new(
        @"^data/sceneassets/kit/kit_60\d\d_(5|9)_\d+\.rx2$", RegexOptions.IgnoreCase);

    private static bool IsReferee(string name) => Name.IsMatch(name);

    private static uint Be(byte[] b, int at) =>
        (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];

    /// <summary>Where each raster's stored texture starts and ends.</summary>
    private static List<(int Start, int End)> Rasters(byte[] rx2)
    {
        var found = new List<(int, int)>();
        int block = (int)Be(rx2, 40);
        int table = (int)Be(rx2, 48), n = (int)Be(rx2, 32);
        if (block <= 0 || table <= 0 || n <= 0 || n > 1000 || table + n * 24 > rx2.Length)
            return found;
        for (int i = 0; i < n; i++)
        {
            int at = table + i * 24;
            if (Be(rx2, at + 20) != 0x10011)
                continue;
            int start = block + (int)Be(rx2, at);
            int length = (int)Be(rx2, at + 8);
            // A raster running past the file is dropped. The count then disagrees with the names,
            // and Paint refuses the file.
            if (start + length <= rx2.Length) found.Add((start, start + length));
        }
        return found;
    }

    private static List<string> RasterNames(byte[] rx2) =>
        Regex.Matches(System.Text.Encoding.Latin1.GetString(rx2, 0, Math.Min(rx2.Length, 4096)), @"[\w.]+\.Raster")
            .Select(m => m.Value).ToList();

    internal static (int R, int G, int B) Rgb(int c)
    {
        // Expands 5 and 6 bits to 0–255. For example, 31 gives 255 and 16 gives 131.
        return ((c >> 11 & 31) * 255 / 31, (c >> 5 & 63) * 255 / 63, (c & 31) * 255 / 31);
    }

    internal static int To565(int r, int g, int b)
    {
        r = Math.Clamp(r, 0, 255); g = Math.Clamp(g, 0, 255); b = Math.Clamp(b, 0, 255);
        // Offsets can push a channel out of range, hence the clamps.
        return (r * 31 + 127) / 255 << 11 | (g * 63 + 127) / 255 << 5 | (b * 31 + 127) / 255;
    }

    /// <summary>The most common of the blocks' stored colours, counted by their top bits.</summary>
    private static (int R, int G, int B) MainColor(byte[] d, int start, int end)
    {
        var counts = new Dictionary<int, int>();
        // Each 8 bytes is a colour block. k = 0 and 2 read its two end colours.
        for (int i = start; i + 8 <= end; i += 8)
            for (int k = 0; k < 4; k += 2)
            {
                int c = (d[i + k] << 8 | d[i + k + 1]) & 59292;   // top bits only, so close shades count together
                counts[c] = counts.GetValueOrDefault(c) + 1;
            }
        return Rgb(counts.OrderByDescending(p => p.Value).First().Key);
    }

    /// <summary>
    /// Moves the main colour of every colour map to the given one, keeping each pixel's
    /// distance from it. Returns whether any map was changed.
    /// </summary>
    internal static bool Paint(byte[] rx2, byte tr, byte tg, byte tb)
    {
        var blocks = Rasters(rx2);
        var rasters = RasterNames(rx2);
        // Names are paired with rasters by position, so any mismatch leaves the file untouched.
        if (blocks.Count != rasters.Count || blocks.Count == 0) return false;

        bool changed = false;
        for (int level = 0; level < blocks.Count; level++)
        {
            if (!rasters[level].EndsWith("_cm.Raster") || rasters[level].StartsWith("crest")) continue;
            var (start, end) = blocks[level];
            var (mr, mg, mb) = MainColor(rx2, start, end);

            for (int k = start; k + 8 <= end; k += 8)
            {
                MapBlock(rx2, k, c =>
                {
                    var (r, g, b) = Rgb(c);
                    // Colours far from the main colour are left as they are.
                    if (Math.Abs(r - mr) + Math.Abs(g - mg) + Math.Abs(b - mb) > 120) return c;
                    return To565(tr + r - mr, tg + g - mg, tb + b - mb);
                });
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Maps both stored colours of a DXT block and keeps the block's mode: where the
    /// mapped pair would switch between interpolation and transparency, the colours are
    /// swapped and the indices remapped to match.
    /// </summary>
    private static void MapBlock(byte[] d, int at, Func<int, int> map)
    {
        ushort U16(int r) => (ushort)(d[r] << 8 | d[r + 1]);        // the texture is stored big-endian
        void Put16(int s, int v) { d[s] = (byte)(v >> 8); d[s + 1] = (byte)v; }

        int c0 = U16(at), c1 = U16(at + 2);
        // c0 > c1 selects four interpolated colours. Otherwise the block has three colours and a
        // transparent index.
        bool interpolating = c0 > c1;

        int n0 = map(c0), n1 = map(c1);
        bool flip = false;
        if (interpolating && n0 <= n1)
        {
            // An equal pair would switch the mode, so one colour is nudged by one step to keep c0
            // > c1.
            if (n0 == n1) { if (n0 < 65535) n0++; else n1--; } else flip = true;
        }
        else if (!interpolating && n0 > n1)
            flip = true;

        if (flip)
        {
            (n0, n1) = (n1, n0);
            uint old = (uint)(U16(at + 4) | U16(at + 6) << 16), indices = 0;
            for (int i = 0; i < 16; i++)
            {
                uint value = old >> (2 * i) & 3;
                // Swapping the colours swaps indices 0 and 1. In interpolating mode, 2 and 3 swap
                // too. Otherwise 2 is the midpoint and 3 is transparent, and both stay.
                value = value switch
                {
                    0 => 1, 1 => 0,
                    2 => interpolating ? 3u : 2u,
                    _ => interpolating ? 2u : 3u,
                };
                indices |= value << (2 * i);
            }
            Put16(at + 4, (int)(indices & 0xFFFF));
            Put16(at + 6, (int)(indices >> 16));
        }

        Put16(at, n0);
        Put16(at + 2, n1);
    }

    public static void WriteMod(string dataFolder, int color)
    {
        var dat = Path.Combine(dataFolder, "data7.big");
        var entries = new List<(string, byte[])>();
        if (File.Exists(dat))
            foreach (var e in BigArchive.Entries(dat))
                if (!IsReferee(e.Name)) entries.Add((e.Name, BigArchive.Read(dat, e)));

        if (color > 0 && color < Colors.Length)
        {
            var (_, r, g, b) = Colors[color];
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Colours always come from data0–6, never from data7, so repainting never compounds.
            // When a name repeats, the earliest archive wins.
            for (int archive = 0; archive <= 6; archive++)
            {
                var path = Path.Combine(dataFolder, $"data{archive}.big");
                if (!File.Exists(path)) continue;
                foreach (var e in BigArchive.Entries(path))
                {
                    if (!IsReferee(e.Name) || !added.Add(e.Name)) continue;
                    var rx = BigArchive.Read(path, e);
                    // Only files that actually changed are stored.
                    if (Paint(rx, r, g, b)) entries.Add((e.Name, rx));
                }
            }
        }

        if (entries.Count == 0)
        {
            File.Delete(dat);
            File.Delete(Path.ChangeExtension(dat, ".bh"));
            return;
        }
        BigArchive.Write(dat, entries);
    }
}
