using System.Diagnostics;
using Microsoft.Win32;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ellipse = System.Windows.Shapes.Ellipse;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using System.IO;
using System.Windows.Media.Imaging;

namespace Fifa08Launcher;

/// <summary>
/// The launcher window: the options, the game files and a Play button.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherSettings settings;
    private bool loaded;
    private CancellationTokenSource? copying;

    /// <summary>
    /// The snow that falls at Christmas. One timer moves every flake a bit,
    /// a flake that falls past the bottom starts again at the top.
    /// </summary>
    private readonly DispatcherTimer snowTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly List<(Ellipse flake, double speed, double sway)> flakes = new();

    /// <summary>
    /// Loaded before the window is built, because the colours and the controls depend on it.
    /// </summary>
    public MainWindow()
    {
        settings = LauncherSettings.Load();
        // The launcher follows the month: snow, green and red in December,
        // dark grey and gold otherwise
        SetColors(ChristmasOn);
        InitializeComponent();
        // never taller than the screen
        MaxHeight = SystemParameters.WorkArea.Height;
        ApplyChristmasLook();
        LoadIntoControls();
        UpdateStatus();
    }

    private void LoadIntoControls()
    {
        (settings.Fullscreen ? FullscreenRadio : WindowRadio).IsChecked = true;
        RemoveWindowSizesThatDoNotFit();
        SelectByContent(WindowSizeBox, settings.WindowSize);
        MonitorBox.Items.Add(new ComboBoxItem { Content = "Default", Tag = 0 });
        for (int m = 1; m <= Forms.Screen.AllScreens.Length; m++)
            MonitorBox.Items.Add(new ComboBoxItem { Content = $"Monitor {m}", Tag = m });
        SelectByTag(MonitorBox, settings.Monitor);
        FillScreenBox.IsChecked = settings.FillScreen;
        (settings.RenderScale == 3 ? Scale3 : settings.RenderScale == 2 ? Scale2 : Scale1).IsChecked = true;
        (settings.Upscaling == "bilinear" ? UpBilinear : settings.Upscaling == "cas" ? UpCas : UpFsr).IsChecked = true;
        SharpnessSlider.Value = settings.Sharpness;
        SelectByTag(FrameRateBox, settings.FrameRate);
        SelectByTag(BeginnerBox, settings.Beginner);
        for (int b = 0; b < BallTexture.Colors.Length; b++)
            BallColorBox.Items.Add(new ComboBoxItem { Content = BallTexture.Colors[b].Name, Tag = b });
        SelectByTag(BallColorBox, settings.BallColor);
        // Handlers are attached after the saved choice is selected, so loading never opens a file
        // picker.
        BallColorBox.SelectionChanged += OnBallColorChosen;
        for (int r = 0; r < RefereeKit.Colors.Length; r++)
            RefereeBox.Items.Add(new ComboBoxItem { Content = RefereeKit.Colors[r].Name, Tag = r });
        SelectByTag(RefereeBox, settings.RefereeColor);
        // "christmas" shows as entry 2, any other non-empty value (a picture path) as entry 1.
        SelectByTag(AdBox, settings.AdPicture == "christmas" ? 2 : settings.AdPicture.Length > 0 ? 1 : 0);
        for (int s = 0; s < Scoreboard.Colors.Length; s++)
            ScoreColorBox.Items.Add(new ComboBoxItem { Content = Scoreboard.Colors[s].Name, Tag = s });
        SelectByTag(ScoreColorBox, settings.ScoreColor);
        SelectByTag(ScoreLogoBox, settings.ScoreFull.Length > 0 ? 2 : settings.ScoreLogo.Length > 0 ? 1 : 0);
        ScoreLogoBox.SelectionChanged += OnScoreLogoChosen;
        SelectByTag(RetroBox, settings.RetroSound);
        SelectByString(AntiAliasBox, settings.AntiAlias);
        // Only -1, 3, 4 and 5 are offered, and anything else shows as 3.
        SelectByTag(AnisoBox, settings.Anisotropic is -1 or 3 or 4 or 5 ? settings.Anisotropic : 3);
        SelectByTag(MusicBox, settings.MenuMusic.Length > 0 ? 1 : 0);
        MusicBox.SelectionChanged += OnMusicChosen;
        SelectByTag(GoalPartyBox, settings.GoalParty ? Math.Clamp(settings.GoalPartyStyle, 1, 3) : 0);
        SelectByTag(DiscoBox, settings.Disco ? 1 : 0);
        SelectByTag(EndlessBox, settings.EndlessMatch ? 1 : 0);
        SelectByTag(KeeperBox, settings.Keepers is 1 or 2 ? settings.Keepers : 0);
        SelectByTag(FpsBox, settings.FpsCounter is >= 0 and <= 3 ? settings.FpsCounter : -1);
        SelectByTag(WeatherBox, settings.Weather);
        SelectByTag(ChannelLogoBox, settings.ChannelLogo.Length > 0 ? 1 : 0);
        ChannelLogoBox.SelectionChanged += OnChannelLogoChosen;
        SelectByTag(HeadBox, settings.BigHead);
        SelectByString(PostBox, settings.PostColor);
        SelectByTag(CamHeightBox, settings.CameraHeight);
        SelectByTag(CamDistanceBox, settings.CameraDistance);
        SelectByTag(CamZoomBox, settings.CameraZoom);
        AdBox.SelectionChanged += OnAdChosen;
        SelectByTag(BallBounceBox, settings.BallBounce);
        SelectByTag(GravityBox, settings.Gravity);
        SelectByTag(GameSpeedBox, settings.GameSpeed);
        SelectByTag(CrowdBox, settings.Crowd);
        // From here on, the selection handlers act on changes.
        loaded = true;
        SelectByTag(PitchBox, settings.PitchTheme);
        // a saved ball size that the box does not have shows as the second entry
        BallSizeBox.SelectedItem = BallSizeBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => int.Parse((string)i.Tag) == settings.BallSize) ?? BallSizeBox.Items[1];
    }

    private void SaveFromControls()
    {
        settings.Fullscreen = FullscreenRadio.IsChecked == true;
        settings.WindowSize = (WindowSizeBox.SelectedItem as ComboBoxItem)?.Content as string ?? "1280x720";
        // Boxes filled in code carry int tags, while tags set in the XAML are strings and go
        // through int.Parse.
        settings.Monitor = (MonitorBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
        settings.FillScreen = FillScreenBox.IsChecked == true;
        settings.ScoreColor = (ScoreColorBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
        settings.RetroSound = int.Parse((RetroBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.AntiAlias = (AntiAliasBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
        settings.Anisotropic = int.Parse((AnisoBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "3");
        int goalParty = int.Parse((GoalPartyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.GoalParty = goalParty > 0;
        // The style is kept while the party is off, so turning it back on restores it.
        if (goalParty > 0)
            settings.GoalPartyStyle = goalParty;    // which party to come back to
        settings.Disco = (DiscoBox.SelectedItem as ComboBoxItem)?.Tag as string == "1";
        settings.EndlessMatch = (EndlessBox.SelectedItem as ComboBoxItem)?.Tag as string == "1";
        settings.Keepers = int.Parse((KeeperBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.FpsCounter = int.Parse((FpsBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "-1");
        settings.Weather = int.Parse((WeatherBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.BigHead = int.Parse((HeadBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.PostColor = (PostBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        settings.CameraHeight = int.Parse((CamHeightBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.CameraDistance = int.Parse((CamDistanceBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.CameraZoom = int.Parse((CamZoomBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.RenderScale = Scale3.IsChecked == true ? 3 : Scale2.IsChecked == true ? 2 : 1;
        settings.Upscaling = UpBilinear.IsChecked == true ? "bilinear" : UpCas.IsChecked == true ? "cas" : "fsr";
        settings.Sharpness = (int)SharpnessSlider.Value;
        settings.FrameRate = int.Parse((FrameRateBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "60");
        settings.Beginner = int.Parse((BeginnerBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.BallColor = (BallColorBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
        settings.RefereeColor = (RefereeBox.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
        settings.BallSize = int.Parse((BallSizeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.BallBounce = int.Parse((BallBounceBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.Gravity = int.Parse((GravityBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.GameSpeed = int.Parse((GameSpeedBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.Crowd = int.Parse((CrowdBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.PitchTheme = int.Parse((PitchBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        settings.Save();
    }

    /// <summary>
    /// Window sizes bigger than your screen are not shown, the first size
    /// in the list always stays.
    /// </summary>
    private void RemoveWindowSizesThatDoNotFit()
    {
        Rect screen = SystemParameters.WorkArea;
        // The first size is skipped so it always stays. ToList lets items be removed while
        // looping. A size must fit the work area with 40 pixels to spare in height.
        foreach (ComboBoxItem item in WindowSizeBox.Items.OfType<ComboBoxItem>().Skip(1).ToList())
            if (LauncherSettings.TryParseSize((string)item.Content, out int w, out int h) &&
                (w > screen.Width || h + 40 > screen.Height))
                WindowSizeBox.Items.Remove(item);
    }

    /// <summary>
    /// These helpers select the first item when nothing matches.
    /// </summary>
    private static void SelectByContent(ComboBox box, string content) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Content == content)
                           ?? box.Items[0];

    private static void SelectByString(ComboBox box, string value) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value)
                           ?? box.Items[0];

    /// <summary>
    /// Low, Medium, High and Top set the render scale, the anti-aliasing and
    /// the anisotropic filtering together. Nothing is saved until Play.
    /// </summary>
    private void OnGraphicsPreset(object sender, RoutedEventArgs e)
    {
        // Tiers 0 and 1 both use scale 1 and differ in anti-aliasing and filtering.
        int tier = int.Parse((string)((Button)sender).Tag);
        (tier is 0 or 1 ? Scale1 : tier == 2 ? Scale2 : Scale3).IsChecked = true;
        SelectByString(AntiAliasBox, tier == 0 ? "none" : tier == 3 ? "fxaa_extreme" : "fxaa");
        SelectByTag(AnisoBox, tier == 0 ? -1 : tier == 1 ? 3 : tier == 2 ? 4 : 5);
        StatusText.Text = $"{((Button)sender).Content} graphics picked. Press Play to see them.";
    }

    /// <summary>
    /// Convert.ToInt32 accepts both int tags and numeric string tags.
    /// </summary>
    private static void SelectByTag(ComboBox box, int value) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Convert.ToInt32(i.Tag) == value)
                           ?? box.Items[0];

    /// <summary>
    /// The PES 6 crowd is made once from the PES 6 disc image, which is
    /// asked for when that crowd is picked and not made yet.
    /// </summary>
    private void OnCrowdChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded || (CrowdBox.SelectedItem as ComboBoxItem)?.Tag as string != "1")
            return;

        string? data = FindGame().Data;
        // The crowd is built once: an existing output file means the disc is not asked for again.
        if (data == null || File.Exists(PesCrowd.OutputPath(data)))
            return;     // no game files yet, or the crowd was already made

        OpenFileDialog disc = new()
        {
            Title = "Open your PES 6 (Xbox 360) disc image",
            Filter = "Xbox 360 disc image (*.iso)|*.iso|All files|*.*"
        };
        if (disc.ShowDialog(this) != true)
        {
            // Cancelling leaves the crowd at entry 0 rather than a choice that was never built.
            SelectByTag(CrowdBox, 0);
            return;
        }

        try
        {
            Cursor = Cursors.Wait;
            StatusText.Text = "Making the PES 6 crowd sound...";
            PesCrowd.Build(disc.FileName, data);
            StatusText.Text = "PES 6 crowd ready. Press Play.";
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not make the PES 6 crowd",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            SelectByTag(CrowdBox, 0);
        }
        finally { Cursor = null; }
    }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still creating controls, so missing
        // controls are skipped.
        if (WindowSizeBox is not null) WindowSizeBox.IsEnabled = WindowRadio.IsChecked == true;
    }

    private void OnUpscalingChanged(object sender, RoutedEventArgs e)
    {
        if (SharpnessSlider is not null) SharpnessSlider.IsEnabled = UpBilinear.IsChecked != true;
    }

    private void OnSharpnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SharpnessText is not null) SharpnessText.Text = $"{(int)SharpnessSlider.Value}%";
    }

    private (string? Exe, string? Data) FindGame()
    {
        string here = AppContext.BaseDirectory;
        string?[] exes =
        {
            settings.GameExe,
            Path.Combine(here, "bin", "fifa08.exe"),                                     // game folder
            Path.Combine(here, "fifa08.exe"),                                            // build output, next to the launcher
            Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "game", "out", "build", "xenon-release", "fifa08.exe")),           // repo checkout
            Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "game", "out", "build", "win-amd64-release", "fifa08.exe"))
        };
        string?[] datas =
        {
            settings.GameData,
            Path.Combine(here, "Game"),                                                  // the ISO copy, next to the launcher
            Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "game", "assets"))   // repo checkout
        };
        // The first path that exists wins, and a saved path is tried before the built-in ones.
        string? exe = exes.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
        // A data folder is recognised by its default.xex.
        string? data = datas.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(Path.Combine(p, "default.xex")));
        return (exe, data);
    }

    private void UpdateStatus()
    {
        (string? exe, string? data) = FindGame();
        StatusText.Text = exe is null ? "fifa08.exe not found next to the launcher."
                        : data is null ? "Game files not found: open your FIFA 08 ISO, or choose the folder with your disc files (the one with default.xex)."
                        : $"Game files: {data}";
        PlayButton.IsEnabled = exe is not null && data is not null;
        GoalNetsButton.IsEnabled = data is not null;
    }

    /// <summary>
    /// Opens the goal net editor on the game files.
    /// </summary>
    private void OnGoalNets(object sender, RoutedEventArgs e)
    {
        string? data = FindGame().Data;
        if (data is null) return;
        try
        {
            new GoalNetWindow(settings, data) { Owner = this }.ShowDialog();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not open the goal net editor",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Choosing the PICTURE entry asks for the file, and the box is put back
    /// to the normal ball if you cancel and there is no file yet.
    /// </summary>
    private void OnBallColorChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded || BallColorBox.SelectedItem is not ComboBoxItem item || item.Tag is not int color || !BallTexture.IsPicture(color))
            return;
        OpenFileDialog dlg = new()
        {
            Title = "Choose a picture for the ball",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
            settings.BallPicture = dlg.FileName;
        else if (settings.BallPicture.Length == 0)
            SelectByTag(BallColorBox, 0);   // nothing to show: back to the normal ball
    }

    /// <summary>
    /// PICTURE asks for the file; NORMAL and CHRISTMAS change at Play without asking.
    /// </summary>
    private void OnAdChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        string tag = (AdBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0";
        if (tag != "1")
        {
            settings.AdPicture = tag == "2" ? "christmas" : "";
            return;
        }
        OpenFileDialog dlg = new()
        {
            Title = "Choose a picture for the ad boards (wide pictures fit best)",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
            settings.AdPicture = dlg.FileName;
        else if (settings.AdPicture.Length == 0 || settings.AdPicture == "christmas")
        {
            settings.AdPicture = "";                // and the ads are put back the way they were
            SelectByTag(AdBox, 0);
        }
    }

    // --- Christmas ---

    /// <summary>
    /// The Christmas look switches on by itself in December unless you
    /// switched it off, and stays on all year if you switched it on.
    /// </summary>
    private bool ChristmasOn => settings.ChristmasLook == 1 ||
                                (settings.ChristmasLook == 0 && DateTime.Now.Month == 12);

    private void OnChristmasLook(object sender, RoutedEventArgs e)
    {
        settings.ChristmasLook = ChristmasBox.IsChecked == true ? 1 : 2;
        settings.Save();
        ApplyChristmasLook();
    }

    /// <summary>
    /// Swaps the window's brushes for the normal or the Christmas colors.
    /// </summary>
    private static void SetColors(bool christmas)
    {
        // The brushes are replaced in the application's resources, the
        // controls pick them up through DynamicResource
        void Set(string key, string normal, string festive)
        {
            Application.Current.Resources[key] =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(christmas ? festive : normal));
        }
        Set("Bg", "#14171C", "#0F2318");      // the page is DARK green at Christmas
        Set("Panel", "#1D2128", "#173322");
        Set("Line", "#2C323C", "#2E5A3C");
        Set("Accent", "#E2B33C", "#E0464A");  // buttons go red
    }

    private void ApplyChristmasLook()
    {
        bool christmas = ChristmasOn;
        ChristmasBox.IsChecked = christmas;
        SetColors(christmas);
        // Old flakes are cleared first so switching the look repeatedly does not pile them up.
        Snow.Children.Clear();
        flakes.Clear();
        snowTimer.Stop();
        if (!christmas)
            return;

        Random rnd = new();
        for (int f = 0; f < 70; f++)
        {
            double size = 2 + rnd.NextDouble() * 4;
            Ellipse flake = new()
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(120 + rnd.Next(120)), 255, 255, 255))
            };
            Canvas.SetLeft(flake, rnd.NextDouble() * 820);
            Canvas.SetTop(flake, rnd.NextDouble() * 900);
            Snow.Children.Add(flake);
            // Bigger flakes fall faster: sizes 2 to 6 give 1.1 to 2.1 pixels per tick.
            flakes.Add((flake, 0.6 + size * 0.25, rnd.NextDouble() * 2 * Math.PI));
        }
        // Removing the handler before adding it keeps exactly one MoveSnow on the timer.
        snowTimer.Tick -= MoveSnow;
        snowTimer.Tick += MoveSnow;
        snowTimer.Start();
    }

    private void MoveSnow(object? sender, EventArgs e)
    {
        // Before layout the canvas reports 0, and the floor of 100 keeps the modulo below from
        // dividing by zero.
        double height = Math.Max(Snow.ActualHeight, 100);
        double width = Math.Max(Snow.ActualWidth, 100);
        double t = Environment.TickCount64 / 1000.0;
        foreach (var (flake, speed, sway) in flakes)
        {
            double y = Canvas.GetTop(flake) + speed;
            double x = Canvas.GetLeft(flake) + Math.Sin(t + sway) * 0.4;
            // A flake restarts just above the top, since flakes are at most 6 pixels tall.
            if (y > height) { y = -6; }
            Canvas.SetTop(flake, y);
            // Adding width before the modulo wraps a flake that drifted off the left edge to the
            // right.
            Canvas.SetLeft(flake, (x + width) % width);
        }
    }

    /// <summary>
    /// NORMAL keeps the game's own logo. LOGO and PICTURE both ask for a
    /// picture: the logo, or the whole scoreboard from a paint program.
    /// </summary>
    private void OnScoreLogoChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        string tag = (ScoreLogoBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0";
        // NORMAL clears both pictures.
        if (tag == "0") { settings.ScoreLogo = settings.ScoreFull = ""; return; }

        OpenFileDialog dlg = new()
        {
            Title = tag == "2" ? "Choose your whole scoreboard picture (284 x 96, or 852 x 288)"
                               : "Choose a logo for the scoreboard (tall pictures fit best)",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
        {
            // one picture, one choice: the other one is cleared, or the
            // game would keep showing the old one over the new
            if (tag == "2") { settings.ScoreFull = dlg.FileName; settings.ScoreLogo = ""; }
            else { settings.ScoreLogo = dlg.FileName; settings.ScoreFull = ""; }
        }
        else if (settings.ScoreLogo.Length == 0 && settings.ScoreFull.Length == 0)
            SelectByTag(ScoreLogoBox, 0);
    }

    /// <summary>
    /// PICTURE asks for your channel logo, which is put in a corner of the
    /// game's picture through ReShade at Play.
    /// </summary>
    private void OnChannelLogoChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        if ((ChannelLogoBox.SelectedItem as ComboBoxItem)?.Tag as string != "1")
        {
            settings.ChannelLogo = "";
            return;
        }
        OpenFileDialog dlg = new()
        {
            Title = "Choose your channel logo (a PNG with a see-through background looks best)",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
            settings.ChannelLogo = dlg.FileName;
        else if (settings.ChannelLogo.Length == 0)
            SelectByTag(ChannelLogoBox, 0);
    }

    /// <summary>
    /// Puts the logo picture where the effect reads it and writes the logo's
    /// shape to the preset. Returns false with nothing copied if ReShade is
    /// not there, the logo simply does not show.
    /// </summary>
    private static bool WriteChannelLogo(string exe, string picture)
    {
        string textures = Path.Combine(Path.GetDirectoryName(exe)!, "reshade-shaders", "Textures");
        string onDisk = Path.Combine(textures, "FIFA08_ChannelLogo.png");
        // Returns false when there is no picture, the file is gone, or there is no reshade-shaders
        // folder. The preset then turns the logo effect off.
        if (picture.Length == 0 || !File.Exists(picture) || !Directory.Exists(Path.GetDirectoryName(textures)))
            return false;
        Directory.CreateDirectory(textures);

        // The whole picture is fitted into the square, see-through
        // around it: no part of it gets cut off and no background
        // color shows, whatever shape the picture is
        BitmapImage logo = new();
        logo.BeginInit();
        logo.CacheOption = BitmapCacheOption.OnLoad;
        logo.UriSource = new Uri(picture);
        logo.EndInit();

        // The picture is fitted whole into 256 x 256 and centred. For example, a 512 x 256 logo is
        // scaled by 0.5 to 256 x 128 and drawn 64 pixels from the top.
        double scale = Math.Min(256.0 / logo.PixelWidth, 256.0 / logo.PixelHeight);
        double drawnWidth = logo.PixelWidth * scale, drawnHeight = logo.PixelHeight * scale;
        DrawingVisual drawing = new();
        using (DrawingContext g = drawing.RenderOpen())
            g.DrawImage(logo, new Rect((256 - drawnWidth) / 2, (256 - drawnHeight) / 2, drawnWidth, drawnHeight));
        RenderTargetBitmap square = new(256, 256, 96, 96, PixelFormats.Pbgra32);
        square.Render(drawing);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(square));
        using (FileStream file = File.Create(onDisk))
            encoder.Save(file);

        // The invariant culture keeps a decimal point in the preset, whatever the user's locale.
        SetReShadeValue(exe, "Fifa_ChannelLogo.fx", "LogoShape",
            ((double)logo.PixelWidth / logo.PixelHeight).ToString("0.0000", CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// The preset ReShade.ini points at.
    /// </summary>
    private static string? ReShadePreset(string exe)
    {
        string folder = Path.GetDirectoryName(exe)!;
        string ini = Path.Combine(folder, "ReShade.ini");
        if (!File.Exists(ini))
            return null;                    // ReShade is not there
        string preset = "ReShadePreset.ini";
        foreach (string line in File.ReadAllLines(ini))
            if (line.StartsWith("PresetPath=", StringComparison.OrdinalIgnoreCase) && line.Length > 11)
                preset = line[11..];
        // A relative preset path is taken from the exe's folder.
        return Path.GetFullPath(Path.Combine(folder, preset));
    }

    /// <summary>
    /// One value in one effect's block of the preset, added if it is not there.
    /// </summary>
    private static void SetReShadeValue(string exe, string effectFile, string key, string value)
    {
        string? ini = ReShadePreset(exe);
        if (ini is null)
            return;
        List<string> lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new();
        int head = lines.FindIndex(l => l.Trim() == $"[{effectFile}]");
        if (head < 0)
            lines.AddRange(new[] { "", $"[{effectFile}]", $"{key}={value}" });
        else
        {
            // The effect's block ends at the next section header, or at the end of the file.
            int end = lines.FindIndex(head + 1, l => l.StartsWith("["));
            if (end < 0) end = lines.Count;
            // The key is searched for only inside that block, so the same key under another effect
            // is not touched.
            int at = lines.FindIndex(head + 1, end - head - 1, l => l.StartsWith(key + "="));
            // A missing key goes straight under the section header.
            if (at >= 0) lines[at] = $"{key}={value}"; else lines.Insert(head + 1, $"{key}={value}");
        }
        File.WriteAllLines(ini, lines);
    }

    /// <summary>
    /// MUSIC asks for a song, NOTHING switches it off.
    /// </summary>
    private void OnMusicChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!loaded) return;
        if ((MusicBox.SelectedItem as ComboBoxItem)?.Tag as string != "1")
        {
            settings.MenuMusic = "";
            return;
        }
        OpenFileDialog dlg = new()
        {
            Title = "Choose a song for the menus",
            Filter = "Songs|*.mp3;*.wav;*.m4a;*.wma;*.aac;*.flac|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
            settings.MenuMusic = dlg.FileName;
        else if (settings.MenuMusic.Length == 0)
            SelectByTag(MusicBox, 0);   // nothing turned on: back to NOTHING
    }

    /// <summary>
    /// ReShade effects ship with the launcher (reshade.*.fx embedded in it)
    /// and are installed next to ReShade's own shaders. A file that is
    /// already the same is not written again.
    /// </summary>
    private static void InstallReShadeEffects(string exe)
    {
        string shaders = Path.Combine(Path.GetDirectoryName(exe)!, "reshade-shaders", "Shaders");
        if (!Directory.Exists(shaders))
            return;                         // ReShade is not installed
        string ours = Path.Combine(shaders, "FIFA08");
        Directory.CreateDirectory(ours);
        Assembly assembly = typeof(MainWindow).Assembly;
        foreach (string name in assembly.GetManifestResourceNames())
        {
            // The resource name without "reshade." becomes the file name.
            if (!name.StartsWith("reshade.") || !name.EndsWith(".fx"))
                continue;
            using Stream resource = assembly.GetManifestResourceStream(name)!;
            using MemoryStream bytes = new();
            resource.CopyTo(bytes);
            byte[] content = bytes.ToArray();
            string onDisk = Path.Combine(ours, name["reshade.".Length..]);
            if (!File.Exists(onDisk) || !File.ReadAllBytes(onDisk).AsSpan().SequenceEqual(content))
                File.WriteAllBytes(onDisk, content);
        }
    }

    /// <summary>
    /// Adds or takes away our effects in the preset's Techniques= line, each
    /// as effect@effect.fx next to ReShade's own. A line that already matches
    /// is left exactly as it is, the file is not written then.
    /// </summary>
    private static void SetReShadeEffects(string exe, Dictionary<string, bool> effects)
    {
        string? ini = ReShadePreset(exe);
        if (ini is null)
            return;                     // ReShade is not there, nothing to turn on or off
        List<string> lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new();
        int line = lines.FindIndex(l => l.StartsWith("Techniques=", StringComparison.OrdinalIgnoreCase));
        List<string> names = line < 0 ? new() :
            lines[line][11..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        string before = string.Join(",", names);
        foreach ((string name, bool wanted) in effects)
        {
            // Entries are matched on the part before @, so an entry pointing at another file is
            // replaced by ours.
            names.RemoveAll(t => t.Split('@')[0] == name);
            if (wanted) names.Add($"{name}@{name}.fx");
        }
        string after = string.Join(",", names);
        // A missing Techniques= line is still added, even when the list is empty.
        if (after == before && line >= 0)
            return;                     // nothing changed, the file is not changed
        if (line >= 0) lines[line] = $"Techniques={after}";
        else lines.Insert(0, $"Techniques={after}");
        File.WriteAllLines(ini, lines);
    }

    private void OnRelax(object sender, RoutedEventArgs e)
    {
        new RelaxWindow { Owner = this }.Show();
    }

    /// <summary>
    /// Copies the game's data files out of the ISO into Game\ next to the
    /// launcher, then remembers the folder so Play works.
    /// </summary>
    private async void OnOpenIso(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dlg = new()
        {
            Title = "Open your FIFA 08 Xbox 360 disc image",
            Filter = "Xbox 360 disc image (*.iso)|*.iso|All files|*.*"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        XboxIso iso;
        try
        {
            iso = new XboxIso(dlg.FileName);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not open the ISO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        using (iso)
        {
            if (!iso.Files.Any(f => f.Path.Equals("default.xex", StringComparison.OrdinalIgnoreCase)) ||
                !iso.Files.Any(f => f.Path.Equals("data0.big", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "This disc image is not FIFA 08 for Xbox 360.", "Wrong game",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string target = Path.Combine(AppContext.BaseDirectory, "Game");
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))!).AvailableFreeSpace;
            // 200 MB is kept free on top of the game's size.
            if (free < iso.TotalSize + 200L * 1024 * 1024)
            {
                MessageBox.Show(this,
                    $"The game needs {iso.TotalSize / 1e9:0.0} GB of free space on that drive, " +
                    $"there is {free / 1e9:0.0} GB.", "Not enough space", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            copying = new CancellationTokenSource();
            SetBusy(true);
            // Progress is created on the UI thread, so the report runs there even though the copy
            // runs on a worker.
            Progress<double> progress = new(p =>
                StatusText.Text = $"Copying the game files out of the ISO... {p * 100:0}% (this takes a few minutes)");
            try
            {
                CancellationToken token = copying.Token;
                await Task.Run(() => iso.ExtractTo(target, progress, token));
                // The folder is only remembered after the copy finishes.
                settings.GameData = target;
                settings.Save();
                UpdateStatus();
                StatusText.Text = $"Done! Game files copied to {target}. Press Play.";
            }
            catch (OperationCanceledException)
            {
                // closing the window cancels the copy, nothing to show
            }
            catch (Exception error)
            {
                UpdateStatus();
                MessageBox.Show(this, error.Message, "Could not copy the game files", MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
            finally
            {
                // Cleared so that closing the window later cancels nothing.
                copying = null;
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// While the ISO is being copied the buttons that use or change the game
    /// files are switched off.
    /// </summary>
    private void SetBusy(bool busy)
    {
        // Play and goal nets are turned back on only if the game files are found.
        OpenIsoButton.IsEnabled = ChooseFolderButton.IsEnabled = !busy;
        if (busy)
            PlayButton.IsEnabled = GoalNetsButton.IsEnabled = false;
        else if (IsLoaded)
            UpdateStatusButtons();
    }

    private void UpdateStatusButtons()
    {
        (var exe, var data) = FindGame();
        PlayButton.IsEnabled = exe is not null && data is not null;
        GoalNetsButton.IsEnabled = data is not null;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing during a copy cancels it. OnOpenIso then catches the cancellation and shows
        // nothing.
        copying?.Cancel();
        base.OnClosing(e);
    }

    private void OnChooseGameFolder(object sender, RoutedEventArgs e)
    {
        using var dlg = new Forms.FolderBrowserDialog
        {
            Description = "Choose the folder with your FIFA 08 disc files (the one with default.xex)",
            UseDescriptionForTitle = true
        };
        if (dlg.ShowDialog() != Forms.DialogResult.OK)
            return;
        if (!File.Exists(Path.Combine(dlg.SelectedPath, "default.xex")))
        {
            MessageBox.Show(this, "That folder has no default.xex. Choose the folder with your FIFA 08 disc files.",
                            "Game files not found", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        settings.GameData = dlg.SelectedPath;
        settings.Save();
        UpdateStatus();
    }

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        // The choices are saved first, so everything written below uses what is on screen now.
        SaveFromControls();
        (string? exe, string? data) = FindGame();
        if (exe is null || data is null) { UpdateStatus(); return; }

        // The party effects, disco, weather and the channel logo are ReShade
        // effects: unticking an option only takes it out of Techniques=, the
        // rest of the preset is left as it was.
        try
        {
            InstallReShadeEffects(exe);
            // Every effect is named each time, so an unticked option is taken out of the preset.
            SetReShadeEffects(exe, new Dictionary<string, bool>
            {
                ["Fifa_GoalSnow"] = settings.GoalParty && settings.GoalPartyStyle is 1 or 3,
                ["Fifa_Fireworks"] = settings.GoalParty && settings.GoalPartyStyle is 2 or 3,
                ["Fifa_Disco"] = settings.Disco,
                ["Fifa_Weather"] = settings.Weather is >= 1 and <= 4,
                ["Fifa_Snow"] = settings.Weather == 5,
                ["Fifa_ChannelLogo"] = WriteChannelLogo(exe, settings.ChannelLogo)
            });
            // which weather style the effect should use
            if (settings.Weather is >= 1 and <= 4)
                SetReShadeValue(exe, "Fifa_Weather.fx", "Kind", (settings.Weather - 1).ToString());
        }
        catch (Exception) { }

        // The scoreboard is picture data in the game files: it is written
        // into a mod only when the choice changed since the last time
        string scoreKey = $"{settings.ScoreColor}|{settings.ScoreLogo}|{settings.ScoreFull}";
        if (scoreKey != settings.ScoreWritten)
        {
            try
            {
                StatusText.Text = "Painting the scoreboard...";
                Scoreboard.WriteMod(data, settings.ScoreColor, settings.ScoreLogo, settings.ScoreFull);
                settings.ScoreWritten = scoreKey;
                settings.Save();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Could not change the scoreboard", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // The ad boards are written the same way
        if (settings.AdPicture != settings.AdPictureWritten)
        {
            try
            {
                StatusText.Text = "Putting up your ad boards...";
                AdBoards.WriteMod(data, settings.AdPicture);
                settings.AdPictureWritten = settings.AdPicture;
                settings.Save();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Could not change the ad boards", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // The balls and the referee's kit too
        if (settings.BallColor != settings.BallColorWritten ||
            (BallTexture.IsPicture(settings.BallColor) && settings.BallPicture != settings.BallPictureWritten))
        {
            try
            {
                StatusText.Text = "Painting the balls...";
                Cursor = Cursors.Wait;
                BallTexture.WriteMod(data, settings.BallColor, settings.BallPicture);
                settings.BallColorWritten = settings.BallColor;
                settings.BallPictureWritten = settings.BallPicture;
                settings.Save();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Could not change the ball color", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { Cursor = null; }
        }
        if (settings.RefereeColor != settings.RefereeColorWritten)
        {
            try
            {
                StatusText.Text = "Painting the referee kits...";
                RefereeKit.WriteMod(data, settings.RefereeColor);
                settings.RefereeColorWritten = settings.RefereeColor;
                settings.Save();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Could not change the referee kit", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // And the pitch
        if (settings.PitchTheme != settings.PitchThemeWritten)
        {
            try
            {
                StatusText.Text = "Painting the pitch...";
                BallTexture.WritePitchMod(data, settings.PitchTheme);
                settings.PitchThemeWritten = settings.PitchTheme;
                settings.Save();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Could not change the pitch", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        ProcessStartInfo start = new(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false
        };
        foreach (string argument in settings.GameArguments(data))
            start.ArgumentList.Add(argument);

        try
        {
            Process.Start(start);
            // The launcher closes only if the game started.
            Close();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not start FIFA 08", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
