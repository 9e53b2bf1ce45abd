using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fifa08Launcher;

/// <summary>
/// The in-game scoreboard: a DXT1 texture like the nets'. Its main colour can be moved
/// to another, a logo fitted into the logo's place, or the whole board replaced by a
/// picture. The changed texture goes into data7.big beside the other mods.
/// </summary>
public static class Scoreboard
{
    /// <summary>The colours on offer; the first leaves the scoreboard as it is.</summary>
    public static readonly (string Name, byte R, byte G, byte B)[] Colors =
    {
        ("Original", 0, 0, 0), ("Red", 0xD2, 0x1E, 0x23), ("Blue", 0x23, 0x50, 0xC8),
        ("Green", 0x28, 0xAA, 0x46), ("Gold", 0xE1, 0xB4, 0x3C), ("Purple", 0x7D, 0x37, 0xBE),
        ("Orange", 0xF5, 0x82, 0x14), ("Pink", 0xF5, 0x5A, 0xAA), ("Black", 0x19, 0x19, 0x1C),
        ("White", 0xF0, 0xF0, 0xF0),
    };

    private const string FileName = "data/sceneassets/scoreboard/scoreboard_textures.rx2";

    /// <summary>The logo's place on the board, as parts of its width and height: a tall box on the left.</summary>
    private static readonly (double X, double Y, double Width, double Height) LogoPlace = (0.02, 0.08, 0.2, 0.84);

    /// <summary>
    /// Moves the board's most common colour to the given one, keeping each pixel's
    /// distance from it, as the referee's kit is painted. Colours far from it stay.
    /// </summary>
    internal static bool Paint(byte[] rx2, byte r, byte g, byte b)
    {
        // A map that returns each colour as it is only counts them, by their top bits.
        var counts = new Dictionary<int, int>();
        if (!BallTexture.Recolor(rx2, c => { counts[c & 59292] = counts.GetValueOrDefault(c & 59292) + 1; return c; }))
            return false;
        var (mr, mg, mb) = RefereeKit.Rgb(counts.MaxBy(p => p.Value).Key);
        return BallTexture.Recolor(rx2, c =>
        {
            var (cr, cg, cb) = RefereeKit.Rgb(c);
            return Math.Abs(cr - mr) + Math.Abs(cg - mg) + Math.Abs(cb - mb) > 120
                ? c : RefereeKit.To565(r + cr - mr, g + cg - mg, b + cb - mb);
        });
    }

    public static void WriteMod(string dataFolder, int color, string logoPath, string fullPath)
    {
        string path = Path.Combine(dataFolder, "data7.big");
        var entries = new List<(string Name, byte[] Content)>();
        if (File.Exists(path))
            foreach (BigArchive.Entry entry in BigArchive.Entries(path))
                if (!entry.Name.Equals(FileName, StringComparison.OrdinalIgnoreCase))
                    entries.Add((entry.Name, BigArchive.Read(path, entry)));
        foreach (string picture in new[] { logoPath, fullPath })
            if (picture.Length > 0 && !File.Exists(picture))
                throw new FileNotFoundException("The scoreboard picture was not found: " + picture);

        bool colored = color > 0 && color < Colors.Length;
        if (colored || logoPath.Length > 0 || fullPath.Length > 0)
        {
            byte[] texture = BigArchive.Find(dataFolder, FileName, false)
                ?? throw new FileNotFoundException(FileName + " was not found in the game files.");
            if (fullPath.Length > 0)
                texture = WithPicture(texture, fullPath);      // the whole board: its colour goes too
            else
            {
                if (colored)
                    Paint(texture, Colors[color].R, Colors[color].G, Colors[color].B);
                if (logoPath.Length > 0)
                    texture = WithLogo(texture, logoPath);
            }
            entries.Add((FileName, texture));
        }

        if (entries.Count == 0)
        {
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".bh"));
            return;
        }
        BigArchive.Write(path, entries);
    }

    private static byte[] WithPicture(byte[] texture, string picturePath) =>
        NetTexture.Encode(texture, GoalNetWindow.LoadPicture(picturePath));

    /// <summary>The board as it is, with the logo fitted whole into the logo's place.</summary>
    private static byte[] WithLogo(byte[] texture, string logoPath)
    {
        BitmapSource board = NetTexture.Decode(texture), logo = GoalNetWindow.LoadPicture(logoPath);
        int width = board.PixelWidth, height = board.PixelHeight;
        Rect place = new(LogoPlace.X * width, LogoPlace.Y * height, LogoPlace.Width * width, LogoPlace.Height * height);
        double scale = Math.Min(place.Width / logo.PixelWidth, place.Height / logo.PixelHeight);
        double w = logo.PixelWidth * scale, h = logo.PixelHeight * scale;
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawImage(board, new Rect(0, 0, width, height));
            dc.DrawImage(logo, new Rect(place.X + (place.Width - w) / 2, place.Y + (place.Height - h) / 2, w, h));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return NetTexture.Encode(texture, bitmap);
    }
}
