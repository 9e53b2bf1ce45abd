/*
 * Rebuilds the data7.big mod archive so the stadium ad boards show a chosen picture or a generated
 * Christmas board. WriteMod keeps every entry already in data7.big that is not an ad board. When a
 * picture is given, Strips renders a 512x512 image, passing the "christmas" value to
 * ChristmasBoard. That image is then encoded over each ad board found in data0 to data6. If no
 * entries remain, the archive and its .bh file are deleted instead of written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fifa08Launcher;

/// <summary>
/// The stadium ad boards (adboard_* in the game data). The whole set takes the chosen picture,
/// so they all change together.
/// </summary>
public static class AdBoards
{
    /// <summary>The picture name meaning the generated Christmas board rather than a file.</summary>
    public const string Christmas = "christmas";

    // (text, background, ink) per strip.
    private static readonly (string Text, Color Bg, Color Ink)[] ChristmasAds =
    {
        ("MERRY CHRISTMAS", Color.FromRgb(190, 20, 30), Colors.White),
        ("FELIZ NATAL", Color.FromRgb(20, 110, 50), Color.FromRgb(255, 210, 80)),
        ("HAPPY HOLIDAYS", Colors.White, Color.FromRgb(190, 20, 30)),
        ("HO HO HO!", Color.FromRgb(190, 20, 30), Color.FromRgb(255, 210, 80)),
        ("SEASON'S GREETINGS", Color.FromRgb(20, 110, 50), Colors.White),
        ("FIFA 08 RECOMP", Color.FromRgb(15, 30, 70), Color.FromRgb(255, 210, 80)),
        ("BOAS FESTAS", Colors.White, Color.FromRgb(20, 110, 50)),
        ("HAPPY NEW YEAR", Color.FromRgb(15, 30, 70), Colors.White),
    };

    /// <summary>
    /// The carry-over filter and the copy loop both use this test, so they always agree on which
    /// entries are ad boards.
    /// </summary>
    private static bool IsAdBoard(string name) =>
        name.StartsWith("data/sceneassets/adboard/adboard_", StringComparison.OrdinalIgnoreCase)
        && name.EndsWith(".rx2", StringComparison.OrdinalIgnoreCase);

    /// <summary>Eight strips, each its own ad.</summary>
    private static BitmapSource ChristmasBoard()
    {
        var visual = new DrawingVisual();
        var typeface = new Typeface(new FontFamily("Arial Black"),
            FontStyles.Normal, FontWeights.Black, FontStretches.Normal);
        using (DrawingContext dc = visual.RenderOpen())
        {
            // Eight strips of 64 pixels fill the 512-pixel height exactly, and the table has eight
            // entries, so i never runs past it.
            for (int i = 0; i < 8; i++)
            {
                var (text, bg, ink) = ChristmasAds[i];
                dc.DrawRectangle(new SolidColorBrush(bg), null, new Rect(0, i * 64, 512, 64));
                var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, typeface, 40, new SolidColorBrush(ink), 1.0);
                // Text wider than 480 pixels is shrunk in proportion: a 600-wide line at size 40
                // becomes size 32.
                if (formatted.Width > 480)
                    formatted.SetFontSize(40 * 480 / formatted.Width);
                // The measured width after any shrink is used, so the text is centred in its strip
                // both ways.
                dc.DrawText(formatted, new Point((512 - formatted.Width) / 2, i * 64 + (64 - formatted.Height) / 2));
                // and a few pale snowflakes on top, just so it is obviously seasonal
                var snow = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
                // Flake positions come from fixed arithmetic, so the board is identical every
                // time: with strip 1 and flake 2, x = 235 and y = 64 + 53 + 2 = 119.
                for (int k = 0; k < 6; k++)
                    dc.DrawEllipse(snow, null, new Point((k * 97 + i * 41) % 512, i * 64 + (k * 23 + i * 7) % 60 + 2), 2.2, 2.2);
            }
        }
        // At 96 DPI one drawing unit is one pixel, and freezing lets the bitmap be used off the UI
        // thread.
        var bitmap = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static BitmapSource Strips(string picturePath)
    {
        // The marker is checked before the path is turned into a file URI.
        if (picturePath == Christmas)
            return ChristmasBoard();
        var picture = new BitmapImage();
        picture.BeginInit();
        // OnLoad reads the whole file now, so it is not held open afterwards.
        picture.CacheOption = BitmapCacheOption.OnLoad;
        picture.UriSource = new Uri(picturePath);
        picture.EndInit();
        picture.Freeze();
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // A picture narrower than twice its height is stretched over the whole board. A wide
            // one, such as 1024x256, becomes one strip repeated down all eight rows.
            if (picture.PixelWidth < picture.PixelHeight * 2)
                dc.DrawImage(picture, new Rect(0, 0, 512, 512));
            else
                for (int i = 0; i < 8; i++)
                    dc.DrawImage(picture, new Rect(0, i * 64, 512, 64));
        }
        var bitmap = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Puts a picture (or the Christmas board) on the ad boards, or takes them out of the mod archive
    /// when no picture is given. Each board is taken once, from the lowest numbered archive that ships it.
    /// </summary>
    public static void WriteMod(string dataFolder, string picturePath)
    {
        // Entries already in data7.big that are not ad boards are carried over, so the other mods
        // in it survive.
        string path = Path.Combine(dataFolder, "data7.big");
        var entries = new List<(string Name, byte[] Content)>();
        if (File.Exists(path))
            foreach (BigArchive.Entry entry in BigArchive.Entries(path))
                if (!IsAdBoard(entry.Name))
                    entries.Add((entry.Name, BigArchive.Read(path, entry)));
        // An empty path means the ad boards are taken out, and only the carried-over entries are
        // written.
        if (picturePath.Length > 0)
        {
            if (picturePath != Christmas && !File.Exists(picturePath))
                throw new FileNotFoundException("The ad board picture was not found: " + picturePath);
            BitmapSource strips = Strips(picturePath);
            // Only the first copy of each name is used, so a lower numbered archive wins over
            // later ones.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int archive = 0; archive <= 6; archive++)
            {
                string big = Path.Combine(dataFolder, $"data{archive}.big");
                if (!File.Exists(big)) continue;
                // A board that NetTexture.Encode rejects with InvalidDataException is skipped and
                // stays as the game ships it.
                foreach (BigArchive.Entry entry in BigArchive.Entries(big))
                    if (IsAdBoard(entry.Name) && done.Add(entry.Name))
                        try { entries.Add((entry.Name, NetTexture.Encode(BigArchive.Read(big, entry), strips, int.MaxValue))); }
                        catch (InvalidDataException) { }
            }
        }
        // An empty archive is not written. The file and its .bh header are removed instead.
        if (entries.Count == 0)
        {
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".bh"));
            return;
        }
        BigArchive.Write(path, entries);
    }
}
