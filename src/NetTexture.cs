using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fifa08Launcher;

/// <summary>
/// The banner on the back of each goal: eight .rx2 texture files (netcolor_0 … 7),
/// one per net style, each holding a DXT1 image. The game reads them out of
/// data/sceneassets/goalnet/ — so a modded copy has to end up in data7.big, which is
/// what outranks data6.big.
/// </summary>
public static class NetTexture
{
    public const int Count = 8;
    /// <summary>
    /// Index n names the style stored in netcolor_n, so the order must match FileName.
    /// </summary>
    public static readonly string[] StyleNames =
        ["White", "Red stripes", "Green stripes", "Blue stripes",
         "Red bars", "Blue bars", "EA SPORTS (arena)", "Fan photo"];
    public const int Size = 128;

    public static string FileName(int n) => $"data/sceneassets/goalnet/netcolor_{n}_textures.rx2";

    /// <summary>The unmodified file, out of the base archives; data7.big, where an earlier
    /// run may already have replaced it, is skipped.</summary>
    public static byte[] Original(string dataFolder, int n) =>
        BigArchive.Find(dataFolder, FileName(n), false)
        ?? throw new FileNotFoundException(FileName(n) + " was not found in the game files.");

    private static Layout Parse(byte[] rx2)
    {
        // The texture's descriptor constants follow this signature.
        byte[] sig = [0xFF, 0xFF, 0, 0, 0xFF, 0xFF, 0, 0];
        int at = -1;
        // The signature is searched only at 4-byte-aligned positions. The descriptor words start 8
        // bytes after it.
        for (int i = 0; i + sig.Length <= rx2.Length; i += 4)
            if (rx2.AsSpan(i, sig.Length).SequenceEqual(sig)) { at = i + 8; break; }
        if (at < 0) throw new InvalidDataException("No texture found in the net file.");
        // The k-th big-endian 32-bit word of the descriptor.
        uint D(int k) => ((uint)rx2[at + k * 4] << 24) | ((uint)rx2[at + k * 4 + 1] << 16)
                       | ((uint)rx2[at + k * 4 + 2] << 8) | rx2[at + k * 4 + 3];
        uint c0 = D(0), c1 = D(1), c2 = D(2);
        if ((c1 & 0x3F) != 0x12) throw new InvalidDataException("The net texture is not DXT1.");
        // The data start is the big-endian word at 0x28. Width and height are stored minus one in
        // 13-bit fields, so 0x7F means 128.
        return new Layout(
            DataStart: (rx2[0x28] << 24) | (rx2[0x29] << 16) | (rx2[0x2A] << 8) | rx2[0x2B],
            Swap: ((c1 >> 6) & 3) == 1,
            Tiled: (c0 >> 31) != 0,
            Width: ((int)c2 & 0x1FFF) + 1,
            Height: (int)(c2 >>> 13 & 0x1FFF) + 1);
    }

    /// <summary>The position of a DXT block in a 32×32-macro-tiled image.</summary>
    private static int TiledOffset(int x, int y, int width)
    {
        // The block row is padded to whole 32-block tiles. Decode and Encode must pass the same
        // padded width, or blocks land in the wrong place.
        int pitch = (width + 31) & ~31;
        int macro = ((x >> 5) + (y >> 5) * (pitch >> 5)) << 10;
        int micro = ((x & 7) + ((y & 6) << 2)) << 3;
        int m = macro + ((micro & ~0xF) << 1) + (micro & 0xF) + ((y & 8) << 6) + ((y & 1) << 4);
        // Returns a byte offset, e.g. block (1,0) is at 8 and block (8,0) at 64 for a 32-block
        // pitch.
        return ((m & ~0x1FF) << 3) + ((m & 0x1C0) << 2) + (m & 0x3F)
             + ((y & 16) << 7) + ((((y & 8) >> 2) + (x >> 3)) & 3) * 64;
    }

    public static BitmapSource Decode(byte[] rx2)
    {
        var layout = Parse(rx2);
        // Only the base level is decoded. Pixels past the last whole block keep their zero,
        // transparent value.
        int bw = layout.Width / 4, bh = layout.Height / 4;
        var px = new byte[layout.Width * layout.Height * 4];
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                int o = layout.DataStart + (layout.Tiled ? TiledOffset(bx, by, Math.Max(bw, 32))
                                                         : (by * bw + bx) * 8);
                var blk = new byte[8];
                Array.Copy(rx2, o, blk, 0, 8);
                if (layout.Swap)
                    for (int i = 0; i < 8; i += 2) (blk[i], blk[i + 1]) = (blk[i + 1], blk[i]);
                // After any swap, the endpoints are little-endian and each pixel takes 2 index
                // bits, pixel 0 lowest.
                int c0 = blk[0] | blk[1] << 8, c1 = blk[2] | blk[3] << 8;
                uint idx = BitConverter.ToUInt32(blk, 4);
                var pal = Palette(c0, c1);
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        var c = pal[(int)(idx >> 2 * (y * 4 + x)) & 3];
                        int i = ((by * 4 + y) * layout.Width + bx * 4 + x) * 4;
                        px[i] = c.B; px[i + 1] = c.G; px[i + 2] = c.R; px[i + 3] = c.A;
                    }
            }
        var img = BitmapSource.Create(layout.Width, layout.Height, 96, 96, PixelFormats.Bgra32, null,
                                      px, layout.Width * 4);
        // A frozen bitmap is read-only and can be used from other threads.
        img.Freeze();
        return img;
    }

    /// <summary>
    /// A copy of the texture carrying the given picture, scaled to the texture's own width
    /// and height, with its mipmap chain re-derived from it.
    /// </summary>
    /// <param name="maxBytes">The room available for the mip chain, counted from the start of
    /// the base image; levels that would not fit in it are left out.</param>
    public static byte[] Encode(byte[] template, BitmapSource picture, int maxBytes = int.MaxValue)
    {
        var layout = Parse(template);
        // The template's own array is left untouched.
        var rx2 = (byte[])template.Clone();
        int w = layout.Width, h = layout.Height, at = layout.DataStart;
        while (w >= 4 && h >= 4)
        {
            int bw = w / 4, bh = h / 4;
            // Each level takes at least 32×32 blocks, so 128×128 and 64×64 both take 32 * 32 * 8 =
            // 8192 bytes.
            int pitch = Math.Max(bw, 32), level = pitch * Math.Max(bh, 32) * 8;
            // Stop before writing past the file or past the room allowed for the chain.
            if (at + level > rx2.Length || at + level - layout.DataStart > maxBytes) break;
            // Every level is scaled from the source picture, not from the level above.
            byte[] px = Pixels(picture, w, h);
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    var blk = EncodeBlock(px, w, bx * 4, by * 4);
                    if (layout.Swap)
                        for (int i = 0; i < 8; i += 2) (blk[i], blk[i + 1]) = (blk[i + 1], blk[i]);
                    int o = at + (layout.Tiled ? TiledOffset(bx, by, pitch) : (by * bw + bx) * 8);
                    Array.Copy(blk, 0, rx2, o, 8);
                }
            at += level;
            // Halving a 4-pixel side would leave less than one block.
            if (w == 4 || h == 4) break;
            w /= 2; h /= 2;
        }
        return rx2;
    }

    /// <summary>A width×height BGRA copy of the picture.</summary>
    private static byte[] Pixels(BitmapSource picture, int w, int h)
    {
        var scaled = new TransformedBitmap(
            new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0),
            new ScaleTransform((double)w / picture.PixelWidth, (double)h / picture.PixelHeight));
        var px = new byte[w * h * 4];
        var c = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
        if (c.PixelWidth == w && c.PixelHeight == h) { c.CopyPixels(px, w * 4, 0); return px; }
        // A rounded-down scale can land a pixel short of the target; make up the row.
        var small = new byte[c.PixelWidth * c.PixelHeight * 4];
        c.CopyPixels(small, c.PixelWidth * 4, 0);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                Array.Copy(small, (Math.Min(y, c.PixelHeight - 1) * c.PixelWidth
                                 + Math.Min(x, c.PixelWidth - 1)) * 4, px, (y * w + x) * 4, 4);
        return px;
    }

    /// <summary>One 4×4 BGRA block as DXT1, fitted between its brightest and darkest colours.</summary>
    private static byte[] EncodeBlock(byte[] px, int width, int x0, int y0)
    {
        // Endpoints are chosen by weighted brightness alone. The weights are 3:6:1 for R, G and B,
        // and alpha is dropped.
        int Lum(Color c) => c.R * 3 + c.G * 6 + c.B;
        var cols = new Color[16];
        for (int i = 0; i < 16; i++)
        {
            int o = ((y0 + i / 4) * width + x0 + i % 4) * 4;
            cols[i] = Color.FromRgb(px[o + 2], px[o + 1], px[o]);
        }
        Color hi = cols.MaxBy(Lum), lo = cols.MinBy(Lum);
        int c0 = To565(hi), c1 = To565(lo);
        // DXT1's 4-colour mode needs the first endpoint to be the larger, so the two
        // endpoints may not be equal and their order decides which mode the decoder uses.
        if (c0 == c1) { if (c0 < 0xFFFF) c0++; else c1--; }
        else if (c0 < c1) (c0, c1) = (c1, c0);
        var pal = Palette(c0, c1);
        uint bits = 0;
        for (int i = 0; i < 16; i++)
        {
            // Each pixel gets the palette entry nearest in squared RGB distance.
            int best = 0, bestD = int.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                int dr = cols[i].R - pal[k].R, dg = cols[i].G - pal[k].G, db = cols[i].B - pal[k].B;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = k; }
            }
            bits |= (uint)best << (2 * i);
        }
        var blk = new byte[8];
        blk[0] = (byte)c0; blk[1] = (byte)(c0 >> 8);
        blk[2] = (byte)c1; blk[3] = (byte)(c1 >> 8);
        BitConverter.GetBytes(bits).CopyTo(blk, 4);
        return blk;
    }

    /// <summary>
    /// Rounds to nearest, e.g. 128 in red gives (3968 + 127) / 255 = 16.
    /// </summary>
    private static int To565(Color c) =>
        ((c.R * 31 + 127) / 255) << 11 | ((c.G * 63 + 127) / 255) << 5 | ((c.B * 31 + 127) / 255);

    private static Color From565(int c) => Color.FromRgb(
        (byte)((c >> 11 & 31) * 255 / 31), (byte)((c >> 5 & 63) * 255 / 63),
        (byte)((c & 31) * 255 / 31));

    private static Color[] Palette(int c0, int c1)
    {
        var a = From565(c0); var b = From565(c1);
        Color Mix(int wa, int wb, int d) => Color.FromRgb(
            (byte)((a.R * wa + b.R * wb) / d), (byte)((a.G * wa + b.G * wb) / d),
            (byte)((a.B * wa + b.B * wb) / d));
        // The first endpoint greater gives four opaque colours at thirds. Otherwise there are
        // three colours plus transparent black at index 3.
        return c0 > c1
            ? [a, b, Mix(2, 1, 3), Mix(1, 2, 3)]
            : [a, b, Mix(1, 1, 2), Color.FromArgb(0, 0, 0, 0)];
    }

    private record Layout(int DataStart, bool Swap, bool Tiled, int Width, int Height);

    /// <summary>
    /// Writes the eight textures into data7.big — the archive that outranks data6.big —
    /// carrying every file that is already there for another mod.
    /// </summary>
    public static void WriteMod(string dataFolder, IReadOnlyList<byte[]> textures)
    {
        string archive = Path.Combine(dataFolder, "data7.big");
        // Our eight names are dropped from the existing archive so they are replaced, not
        // duplicated.
        var ours = Enumerable.Range(0, Count).Select(FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = new List<(string Name, byte[] Data)>();
        // Every kept file is read into memory, decompressed, before Write recreates the archive.
        // Reading after that point would find it truncated.
        if (File.Exists(archive))
            foreach (var e in BigArchive.Entries(archive))
                if (!ours.Contains(e.Name)) files.Add((e.Name, BigArchive.Read(archive, e)));
        // Null textures removes our files and keeps the rest. Otherwise at least Count textures
        // are needed.
        if (textures != null)
            for (int n = 0; n < Count; n++) files.Add((FileName(n), textures[n]));
        // An archive left empty is removed along with its .bh, not written with no files.
        if (files.Count == 0)
        {
            File.Delete(archive);
            File.Delete(Path.ChangeExtension(archive, ".bh"));
        }
        else BigArchive.Write(archive, files);
    }
}
