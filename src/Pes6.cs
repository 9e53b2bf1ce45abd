/*
 * Turns a PES 6 Xbox 360 disc image into FIFA 08 data. PesCrowd reads four ADX sounds from the
 * disc's cs.img, decodes them, evens their loudness, joins them with crossfades and writes one raw
 * 48 kHz stereo file. PesNet finds a bright, mostly see-through 256x256 paletted image in cv.img
 * and shrinks it for each mip level. It encodes every level as DXT3 blocks at tiled positions in
 * FIFA 08's four goal net files and stores them in data7.big. Both classes read the disc through
 * XboxIso and find entries through an AFS table of 8-byte offset/length pairs placed after an
 * 8-byte header.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Fifa08Launcher;

/// <summary>Builds the crowd from the original disc's own sound archive.</summary>
/// <remarks>
/// Four entries of the archive hold the crowd. They are decoded, brought to the same
/// loudness and joined with a short crossfade, then written out at 48 kHz.
/// </remarks>
public static class PesCrowd
{
    /// <summary>The archive entries holding the crowd, in the order they play.</summary>
    private static readonly int[] Entries = { 260, 310, 210, 410 };

    /// <summary>
    /// The only sample rate DecodeAdx accepts; Build doubles it to 48 kHz when writing.
    /// </summary>
    private const int Rate = 24_000;

    /// <summary>Where the joiner expects to find the crowd.</summary>
    public static string OutputPath(string dataFolder)
    {
        // The file has no header: interleaved stereo 16-bit samples, low byte first, exactly as
        // Build writes them.
        return Path.Combine(dataFolder, "pes_local", "crowd_48k_s16le.raw");
    }

    public static void Build(string isoPath, string dataFolder)
    {
        using var iso = new XboxIso(isoPath);
        var archive = iso.Files.FirstOrDefault(f => f.Path.Equals("cs.img", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("This disc image has no cs.img: it is not PES 6 for Xbox 360.");
        var head = iso.Read(archive, 0, 8);
        if (head[0] != 'A' || head[1] != 'F' || head[2] != 'S')
            throw new InvalidDataException("cs.img is not the archive PES 6 uses.");
        // The entry count sits at byte 4 and is read in the machine's byte order; entry i of the
        // table starts 8 + i * 8 bytes into cs.img.
        int count = BitConverter.ToInt32(head, 4);
        var table = iso.Read(archive, 8, count * 8);

        float[]? crowd = null;
        foreach (var at in Entries)
        {
            if (at >= count)
                throw new InvalidDataException("This PES 6 disc image has fewer sounds than expected.");
            int offset = BitConverter.ToInt32(table, at * 8);
            int length = BitConverter.ToInt32(table, at * 8 + 4);
            // Each sound is brought to an RMS of 6000 before joining, so the crossfades run
            // between sounds of equal loudness.
            var sound = Normalize(DecodeAdx(iso.Read(archive, offset, length)), targetRms: 6_000);
            // The first sound seeds the result and each later one is appended. 4800 interleaved
            // values are 2400 stereo frames, 0.1 s at 24 kHz.
            crowd = crowd is null ? sound : Crossfade(crowd, sound, 4_800);
        }

        // Doubled to 48 kHz by interpolating between neighbouring frames.
        int frames = crowd!.Length / 2;
        // Twice as many frames, each with two channels of two bytes.
        var raw = new byte[frames * 2 * 2 * 2];
        int o = 0;
        for (int i = 0; i < frames * 2; i++)
        {
            // Output frame i takes source frame i / 2. Even i copies it (t = 0). Odd i averages it
            // with the next frame, e.g. i = 5 gives f = 2, g = 3, t = 0.5. The last frame pairs
            // with itself.
            int f = i >> 1;
            int g = Math.Min(f + 1, frames - 1);
            float t = (i & 1) * 0.5f;
            for (int c = 0; c < 2; c++)
            {
                // Normalize can push values past 16 bits, so the result is clamped before it is
                // stored.
                short v = (short)Math.Clamp((int)(crowd[2 * f + c] * (1 - t) + crowd[2 * g + c] * t),
                    short.MinValue, short.MaxValue);
                raw[o++] = (byte)v;
                raw[o++] = (byte)(v >> 8);
            }
        }

        var path = OutputPath(dataFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, raw);
    }

    /// <summary>Decodes CRI ADX: blocks of 4-bit samples behind a fixed prediction filter.</summary>
    private static float[] DecodeAdx(byte[] d)
    {
        // ADX header checks: byte 0 is 0x80, encoding type 3 at byte 4, and 4 bits per sample at
        // byte 6.
        if (d.Length < 32 || d[0] != 0x80 || d[4] != 3 || d[6] != 4)
            throw new InvalidDataException("A PES 6 crowd sound is not in the expected format.");
        // The big-endian offset field counts from byte 4, so the sample data starts 4 bytes after
        // the value it holds.
        int dataOffset = (d[2] << 8 | d[3]) + 4;
        int blockSize = d[5];
        int channels = d[7];
        int rate = d[8] << 24 | d[9] << 16 | d[10] << 8 | d[11];
        int samples = d[12] << 24 | d[13] << 16 | d[14] << 8 | d[15];
        int cutoff = d[16] << 8 | d[17];
        if (channels != 2 || rate != Rate)
            throw new InvalidDataException("A PES 6 crowd sound is not 24 kHz stereo.");

        // The prediction coefficients come from the header's cutoff frequency. They are
        // fixed-point with 12 fractional bits, which is why the prediction is shifted right by 12
        // below.
        double sqrt2 = Math.Sqrt(2), w = 2 * Math.PI * cutoff / rate;
        double a = sqrt2 - Math.Cos(w), bb = sqrt2 - 1;
        double alpha = (a - Math.Sqrt((a + bb) * (a - bb))) / bb;
        int c1 = (int)(alpha * 8192), c2 = (int)(alpha * alpha * -4096);

        // Each channel's block is a 2-byte scale followed by nibbles, two samples per byte. For
        // example, an 18-byte block yields 32 samples.
        int frames = blockSize - 2, perFrame = frames * 2;
        float[] wav = new float[samples * 2];
        // Only index 0 of each pair is used: the last and second-to-last decoded sample of each
        // channel, carried from block to block.
        var history = new int[2][];
        var prev = new int[2][];
        history[0] = new int[2]; history[1] = new int[2];
        prev[0] = new int[2]; prev[1] = new int[2];

        // Decoding stops at the header's sample count or when a full set of channel blocks no
        // longer fits in the data.
        for (int written = 0, p = dataOffset; written < samples && p + blockSize * channels <= d.Length;)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                // The channel blocks are interleaved: channel 0's block, then channel 1's.
                int start = p + ch * blockSize;
                int scale = ((d[start] << 8 | d[start + 1]) & 0x1FFF) + 1;
                for (int i = 0; i < perFrame && written + i < samples; i++)
                {
                    // The high nibble comes first. Values 8 to 15 are sign-extended to -8 to -1,
                    // so nibble 0xA gives -6.
                    int q = d[start + 2 + i / 2] >> ((i & 1) == 0 ? 4 : 0) & 15;
                    if (q >= 8) q -= 16;
                    // The two products are summed before the shift, because + binds tighter than
                    // >>.
                    int sample = Math.Clamp(q * scale + (c1 * history[ch][0] + c2 * prev[ch][0] >> 12),
                        short.MinValue, short.MaxValue);
                    prev[ch][0] = history[ch][0];
                    history[ch][0] = sample;
                    wav[2 * (written + i) + ch] = sample;
                }
            }
            written += perFrame;
            p += blockSize * channels;
        }
        return wav;
    }

    private static float[] Normalize(float[] x, double targetRms)
    {
        double sum = 0;
        foreach (var v in x) sum += v * v;
        // Math.Max keeps an empty array from dividing by zero. Silence gets gain 6000 and stays
        // zero.
        double rms = Math.Sqrt(sum / Math.Max(1, x.Length));
        // Scaled on the sound alone: giving two differently-loud sounds the same peak
        // would set the faint one to the loud one's level.
        float gain = (float)(targetRms / Math.Max(1, rms));
        // Scales in place and returns the same array.
        for (int i = 0; i < x.Length; i++) x[i] *= gain;
        return x;
    }

    private static float[] Crossfade(float[] first, float[] second, int fade)
    {
        // The fade is capped at the shorter input and cleared to an even count, so it covers whole
        // stereo frames. For example, 4800 against a first sound of 3001 values becomes 3000.
        fade = Math.Min(fade, Math.Min(first.Length, second.Length)) & ~1;
        var joined = new float[first.Length + second.Length - fade];
        Array.Copy(first, joined, first.Length - fade);
        for (int i = 0; i < fade; i++)
        {
            // The integer i / 2 gives both channels of a frame the same weight. A fade of 0 skips
            // the loop, because fade / 2 would be zero.
            float t = (float)(i / 2) / (fade / 2);
            joined[first.Length - fade + i] = first[first.Length - fade + i] * (1 - t) + second[i] * t;
        }
        // For example, with first of length 10, second of length 8 and fade 4, the result has 14
        // values: first[0..6], then 4 blended values, then second[4..8].
        Array.Copy(second, fade, joined, first.Length, second.Length - fade);
        return joined;
    }
}

/// <summary>Takes over the goal nets in FIFA 08's own archive.</summary>
/// <remarks>
/// Each goal net file holds a 256x256 DXT3 texture with its smaller levels, stored
/// tiled. PES 6's net is read from its disc, scaled down for each level and written
/// over them, and the changed files go into data7.big.
/// </remarks>
public static class PesNet
{
    public static readonly string[] Files = Enumerable.Range(0, 4)
        .Select(n => $"data/sceneassets/goalnet/goalnet_{n}.rx2").ToArray();

    /// <summary>Where each level starts, and the side it was drawn at.</summary>
    private static readonly (int Offset, int Size)[] Levels =
    {
        (0, 256), (65536, 128), (81920, 64), (98304, 32), (114688, 16),
    };

    /// <summary>Where the texture data ends, counted from its start.</summary>
    private const int TailEnd = 128 * 1024;

    /// <summary>
    /// Reports the net as installed when data7.big holds goalnet_0.
    /// </summary>
    public static bool IsOn(string dataFolder)
    {
        var written = Path.Combine(dataFolder, "data7.big");
        return File.Exists(written) &&
            BigArchive.Entries(written).Any(e => e.Name.Equals(Files[0], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The disc's net is read once and written into each of the four files, starting from FIFA 08's
    /// own copies. Any missing file stops the build before data7.big is touched.
    /// </summary>
    public static void Build(string isoPath, string dataFolder)
    {
        var net = HexagonNet(isoPath);
        var changes = new Dictionary<string, byte[]?>();
        foreach (var name in Files)
        {
            var original = BigArchive.Find(dataFolder, name, false)
                ?? throw new InvalidDataException(name + " was not found in the FIFA 08 files.");
            changes[name] = MakeNetFile(original, net);
        }
        WriteMod(dataFolder, changes);
    }

    /// <summary>
    /// Null marks a name for removal, so WriteMod drops only the net files and keeps everything
    /// else.
    /// </summary>
    public static void Remove(string dataFolder) => WriteMod(dataFolder, Files.ToDictionary(n => n, _ => (byte[]?)null));

    private static uint BE(byte[] b, int at) =>
        (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];

    private static uint LE(byte[] b, int at) =>
        b[at] | (uint)b[at + 1] << 8 | (uint)b[at + 2] << 16 | (uint)b[at + 3] << 24;

    /// <summary>Reads a WEsys container, which compresses the whole of what it wraps.</summary>
    private static byte[] Wesys(byte[] b)
    {
        // Both headers are 8 bytes long, followed by 8 more header bytes before the payload.
        bool Is(byte[] f, byte[] head) => f.Length >= 16 && f.AsSpan(0, 8).SequenceEqual(head);
        if (Is(b, new byte[] { 0, 1, 1, (byte)'W', (byte)'E', (byte)'S', (byte)'Y', (byte)'S' }))
        {
            // The zlib stream starts right after the 16-byte header.
            using var src = new MemoryStream(b, 16, b.Length - 16);
            using var z = new ZLibStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            z.CopyTo(dst);
            return dst.ToArray();
        }
        // This header wraps its payload uncompressed.
        if (Is(b, new byte[] { 1, 1, 0, (byte)'W', (byte)'E', (byte)'S', (byte)'Y', (byte)'S' }))
            return b[16..];
        return b;
    }

    /// <summary>
    /// Reads a container's children: a list of their positions and lengths, an end
    /// marker, then the children themselves.
    /// </summary>
    private static List<byte[]> Items(byte[] d)
    {
        var items = new List<byte[]>();
        if (d.Length < 8) return items;
        // The child count is big-endian at byte 0. Each entry is 12 bytes from byte 8: offset,
        // length, then the 0xFFFFFFF0 marker. One malformed entry empties the whole list.
        uint n = BE(d, 0);
        if (n < 1 || n > 64) return items;               // not a plausible child list
        for (int i = 0; i < n; i++)
        {
            int at = 8 + i * 12;
            if (at + 12 > d.Length) return new List<byte[]>();
            uint offset = BE(d, at), length = BE(d, at + 4);
            if (BE(d, at + 8) != 0xFFFFFFF0 || offset + length > d.Length)
                return new List<byte[]>();
            items.Add(Wesys(d[(int)offset..(int)(offset + length)]));
        }
        return items;
    }

    /// <summary>Every container inside a file, the file's own contents included.</summary>
    private static IEnumerable<byte[]> Blobs(byte[] d, int depth = 0)
    {
        // Pre-order: a file is yielded before its children, and each child before its own
        // children. Depth stops at grandchildren.
        yield return d;
        if (depth >= 2) yield break;
        foreach (var item in Items(d))
            foreach (var inner in Blobs(item, depth + 1))
                yield return inner;
    }

    /// <summary>PES 6's 256x256 net, read from the disc as RGBA.</summary>
    private static byte[] HexagonNet(string isoPath)
    {
        using var iso = new XboxIso(isoPath);
        var file = iso.Files.FirstOrDefault(f => f.Path.Equals("cv.img", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("This is not PES 6 for the Xbox 360 (cv.img is missing).");
        var head = iso.Read(file, 0, 8);
        if (head[0] != 'A' || head[1] != 'F' || head[2] != 'S')
            throw new InvalidDataException("cv.img on this disc is not what PES 6 has.");
        int count = (int)LE(head, 4);
        if (count <= 6) throw new InvalidDataException("cv.img on this disc is not what PES 6 has.");
        var table = iso.Read(file, 8, count * 8);
        // Entry 6 of the table starts 6 * 8 = 48 bytes in; this archive's fields are read
        // little-endian.
        uint at = LE(table, 48), size = LE(table, 52);               // the archive's 7th entry
        // The sixth container in Blobs' pre-order holds the images.
        var wad = Blobs(Wesys(iso.Read(file, at, (int)size))).Skip(5).FirstOrDefault()
            ?? throw new InvalidDataException("The PES 6 net was not found on this disc.");

        // Paletted images: a 16-byte header, a 256-colour palette, then one byte per pixel.
        var sig = new byte[] { (byte)'W', (byte)'E', (byte)'0', (byte)'0' };
        // Each search resumes 4 bytes past the last signature. It stops once no signature is left
        // or a full 256x256 image (16 + 1024 + 65536 bytes) would not fit.
        for (var i = wad.AsSpan().IndexOf(sig); i >= 0 && i + 16 + 1024 + 65536 <= wad.Length;
             i = wad.AsSpan(i + 4).IndexOf(sig) is var r && r >= 0 ? i + 4 + r : -1)
        {
            if (wad[i + 7] != 8) continue;                          // linear 8-bit colours
            int w = wad[i + 8] << 8 | wad[i + 9], h = wad[i + 10] << 8 | wad[i + 11];
            if (w != 256 || h != 256) continue;

            var original = new byte[256 * 256 * 4];
            int seeThrough = 0, solid = 0;
            long brightness = 0;
            for (int v = 0; v < 256 * 256; v++)
            {
                // Each pixel byte selects a 4-byte palette entry that starts right after the
                // 16-byte header.
                int p = i + 16 + wad[i + 16 + 1024 + v] * 4;
                Array.Copy(wad, p, original, v * 4, 4);
                // Alpha below 64 counts as see-through; the brightness sum covers only the other
                // pixels.
                if (wad[p + 3] < 64) seeThrough++;
                else { solid++; brightness += wad[p] + wad[p + 1] + wad[p + 2]; }
            }
            double seeThroughShare = (double)seeThrough / (256 * 256);
            // A net is mostly see-through and what it shows is bright; everything else is not.
            if (seeThroughShare > 0.5 && seeThroughShare < 0.95 && solid > 0 && brightness / (3.0 * solid) > 150)
                return original;
        }
        throw new InvalidDataException("The PES 6 net was not found on this disc.");
    }

    private static byte[] Downscale(byte[] img, int size)
    {
        int half = size / 2;
        var res = new byte[half * half * 4];
        for (int y = 0; y < half; y++)
            for (int x = 0; x < half; x++)
            {
                long r = 0, g = 0, b = 0, wsum = 0; int alpha = 0;
                for (int k = 0; k < 4; k++)
                {
                    int at = ((y * 2 + k / 2) * size + x * 2 + k % 2) * 4;
                    // Weighting by alpha + 1 gives clear pixels a little weight and never a zero
                    // divisor. A white opaque pixel with three clear black ones gives 255 * 256 /
                    // 259 = 252. Taking the maximum alpha keeps thin strands from fading.
                    int w = img[at + 3] + 1;                 // alpha-weighted
                    r += img[at] * w; g += img[at + 1] * w; b += img[at + 2] * w;
                    wsum += w; alpha = Math.Max(alpha, img[at + 3]);
                }
                int o = (y * half + x) * 4;
                res[o] = (byte)(r / wsum); res[o + 1] = (byte)(g / wsum); res[o + 2] = (byte)(b / wsum);
                res[o + 3] = (byte)alpha;                    // net stays where it was
            }
        return res;
    }

    /// <summary>One DXT3 block: 5-6-5 colours, sixteen 4-bit alphas, sixteen 2-bit picks.</summary>
    private static byte[] Dxt3Block(byte[] img, int size, int x0, int y0)
    {
        var px = new (int R, int G, int B, int A)[16];
        for (int i = 0; i < 16; i++)
        {
            int at = ((y0 + i / 4) * size + x0 + i % 4) * 4;
            px[i] = (img[at], img[at + 1], img[at + 2], img[at + 3]);
        }
        ulong alpha = 0;
        // Rounds 8-bit alpha to 4 bits, e.g. 255 gives 15 and 128 gives 8. Pixel i goes at bits
        // 4i.
        for (int i = 0; i < 16; i++) alpha |= (ulong)((px[i].A + 8) / 17) << (4 * i);

        (int R, int G, int B, int A) hi = px.MaxBy(Luma);
        (int R, int G, int B, int A) lo = px.MinBy(Luma);
        // The brightest and darkest pixels by Luma become the two endpoints. The ramp lists them,
        // then the two blends at one and two thirds.
        int c0 = To565(hi), c1 = To565(lo);
        var ramp = new[] { (hi.R, hi.G, hi.B), (lo.R, lo.G, lo.B),
            ((2 * hi.R + lo.R) / 3, (2 * hi.G + lo.G) / 3, (2 * hi.B + lo.B) / 3),
            ((hi.R + 2 * lo.R) / 3, (hi.G + 2 * lo.G) / 3, (hi.B + 2 * lo.B) / 3) };

        uint pick = 0;
        for (int i = 0; i < 16; i++)
        {
            int best = 0, bestDist = int.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                int dr = px[i].R - ramp[k].Item1, dg = px[i].G - ramp[k].Item2, db = px[i].B - ramp[k].Item3;
                int dist = dr * dr + dg * dg + db * db;
                // Each pixel takes the ramp entry nearest in squared RGB distance; the ramp is
                // unquantized.
                if (dist < bestDist) { bestDist = dist; best = k; }
            }
            pick |= (uint)(best << (2 * i));
        }

        var block = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(block, alpha);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(8), (ushort)c0);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(10), (ushort)c1);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(12), pick);
        // Swapping each byte pair stores every 16-bit word high byte first, the order MapBlock in
        // RefereeKit reads.
        for (int i = 0; i < 16; i += 2) (block[i], block[i + 1]) = (block[i + 1], block[i]);
        return block;
    }

    /// <summary>
    /// Weights red, green and blue 3:6:1.
    /// </summary>
    private static int Luma((int R, int G, int B, int A) c) => c.R * 3 + c.G * 6 + c.B;

    /// <summary>
    /// Rounds each channel to 5, 6 and 5 bits; 255 maps to 31, 63 and 31.
    /// </summary>
    private static int To565((int R, int G, int B, int A) c) =>
        (c.R * 31 + 127) / 255 << 11 | (c.G * 63 + 127) / 255 << 5 | (c.B * 31 + 127) / 255;

    /// <summary>Where a block sits within a level FIFA 08 stores macro-tiled.</summary>
    private static int TiledOffset(int x, int y, int width)
    {
        int w = (width + 31) & ~31;
        // x, y and width count 4x4 blocks, and width is rounded up to 32. The shift applies to the
        // whole sum, because + binds tighter than <<.
        long index = (x >> 5) + (y >> 5) * (w >> 5) << 11;
        int t = ((x & 7) + ((y & 6) << 2)) << 4;
        long r = index + (t & ~0xF) * 2 + (t & 0xF) + ((y & 8) << 7) + ((y & 1) << 4);
        return (int)((r & ~0x1FF) * 8 + (r & 0x1C0) * 4 + (r & 0x3F) + ((y & 0x10) << 7)
            + ((((y & 8) >> 2) + (x >> 3)) & 3) * 64);
    }

    /// <summary>FIFA 08's goal net file, with PES 6's net written into its levels.</summary>
    private static byte[] MakeNetFile(byte[] rx2, byte[] net)
    {
        // Works on a copy, so the archive's bytes passed in stay unchanged.
        var data = (byte[])rx2.Clone();
        // The texture data's start is the big-endian field at byte 40, as in RefereeKit's Rasters.
        // All 128 KiB after it must lie inside the file.
        int block = (int)BE(data, 40);
        if (block <= 0 || block + TailEnd > data.Length)
            throw new InvalidDataException("FIFA 08's goal net file is not laid out as expected.");

        byte[] img = net;
        int current = 256;
        foreach (var (at, size) in Levels)
        {
            // img carries over between levels, so each level halves the previous one; reaching the
            // 64 level from 128 takes one Downscale.
            for (; current > size; current /= 2) img = Downscale(img, current);

            // The smallest level's colour, as one block, fills the rest of the texture data.
            if (size == 16)
            {
                var tiny = img;
                for (int s = 16; s > 4; s /= 2) tiny = Downscale(tiny, s);
                var one = Dxt3Block(tiny, 4, 0, 0);
                for (int i = block + at; i + 16 <= block + TailEnd; i += 16)
                    Array.Copy(one, 0, data, i, 16);
            }

            // A 256 level has 64 blocks per side and a 128 level has 32. Smaller levels are tiled
            // as if 32 wide, matching the even 16384-byte spacing in Levels from the 128 level on.
            int blocks = size / 4;
            for (int yb = 0; yb < blocks; yb++)
                for (int xb = 0; xb < blocks; xb++)
                    Array.Copy(Dxt3Block(img, size, xb * 4, yb * 4), 0, data,
                        block + at + TiledOffset(xb, yb, Math.Max(blocks, 32)), 16);
        }
        return data;
    }

    private static void WriteMod(string dataFolder, Dictionary<string, byte[]?> changes)
    {
        var dat = Path.Combine(dataFolder, "data7.big");
        var entries = new List<(string Name, byte[] Data)>();
        // Entries not named in changes are kept, case-insensitively, so other content in data7.big
        // survives, including RefereeKit's kits.
        if (File.Exists(dat))
            foreach (var e in BigArchive.Entries(dat))
                if (!changes.Keys.Any(k => k.Equals(e.Name, StringComparison.OrdinalIgnoreCase)))
                    entries.Add((e.Name, BigArchive.Read(dat, e)));
        foreach (var (name, data) in changes)
            if (data is not null) entries.Add((name, data));

        // An empty archive is not written: data7.big and its .bh file are deleted instead.
        if (entries.Count == 0)
        {
            File.Delete(dat);
            File.Delete(Path.ChangeExtension(dat, ".bh"));
            return;
        }
        BigArchive.Write(dat, entries);
    }
}
