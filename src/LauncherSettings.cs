using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Fifa08Launcher;

/// <summary>
/// What the launcher remembers, kept in settings.json next to it. The windows
/// read and write the properties; Play hands the game's own options on to
/// fifa08.exe as arguments.
/// </summary>
public sealed class LauncherSettings
{
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    // Display
    public bool Fullscreen { get; set; }
    public string WindowSize { get; set; } = "1280x720";
    public int Monitor { get; set; }
    public bool FillScreen { get; set; }

    // Image quality
    public int RenderScale { get; set; } = 1;
    public string Upscaling { get; set; } = "fsr";
    public int Sharpness { get; set; }
    public string AntiAlias { get; set; } = "none";
    public int Anisotropic { get; set; } = 3;
    public int FrameRate { get; set; } = 60;
    public int FpsCounter { get; set; } = -1;

    // Gameplay
    public int Beginner { get; set; }
    public int BallSize { get; set; }
    public int BallBounce { get; set; }
    public int Gravity { get; set; }
    public int GameSpeed { get; set; }
    public bool EndlessMatch { get; set; }
    public int Keepers { get; set; }

    // Sound
    public int Crowd { get; set; }
    public int RetroSound { get; set; }
    public string MenuMusic { get; set; } = "";

    // Looks
    public int BigHead { get; set; }
    public string PostColor { get; set; } = "";
    public int CameraHeight { get; set; }
    public int CameraDistance { get; set; }
    public int CameraZoom { get; set; }

    // The data7.big mods, each with what was last written for it
    public int BallColor { get; set; }
    public int BallColorWritten { get; set; }
    public string BallPicture { get; set; } = "";
    public string BallPictureWritten { get; set; } = "";
    public int PitchTheme { get; set; }
    public int PitchThemeWritten { get; set; }
    public int RefereeColor { get; set; }
    public int RefereeColorWritten { get; set; }
    public string AdPicture { get; set; } = "";
    public string AdPictureWritten { get; set; } = "";
    public int ScoreColor { get; set; }
    public string ScoreLogo { get; set; } = "";
    public string ScoreFull { get; set; } = "";
    public string ScoreWritten { get; set; } = "";

    // The ReShade effects
    public bool GoalParty { get; set; }
    public int GoalPartyStyle { get; set; } = 1;
    public bool Disco { get; set; }
    public int Weather { get; set; }
    public string ChannelLogo { get; set; } = "";

    // The launcher itself
    public string? GameExe { get; set; }
    public string? GameData { get; set; }
    /// <summary>0 follows the month, 1 is always on, 2 always off.</summary>
    public int ChristmasLook { get; set; }

    // The goal net; its sizes are 0 while the original net is used
    public int NetWidth { get; set; }
    public int NetHeight { get; set; }
    public int NetDepth { get; set; }
    public int NetRoof { get; set; }
    public int NetPoleHeight { get; set; }
    public int NetPoleBack { get; set; }
    public int NetLift { get; set; }
    public double NetSoftness { get; set; }
    public double NetTightness { get; set; }
    public int NetBounce { get; set; }
    public string? NetTexture { get; set; }
    public bool NetPesStyle { get; set; }

    /// <summary>The saved settings, or the defaults when there is no file yet or it can't be read.</summary>
    public static LauncherSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>"1280x720" gives 1280 and 720.</summary>
    public static bool TryParseSize(string text, out int width, out int height)
    {
        width = height = 0;
        string[] parts = text.Split('x');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out height);
    }

    /// <summary>
    /// The game's own options, one --name=value argument each, the data folder first.
    /// The net's sizes are passed only for a saved net.
    /// </summary>
    public IEnumerable<string> GameArguments(string dataFolder)
    {
        var (softness, tightness, bounce) = NetBounce == GoalNetWindow.RandomBounce
            ? MatchNetStyle()
            : (NetSoftness, NetTightness, NetBounce);
        List<(string Name, object Value)> options = new()
        {
            ("data", dataFolder),
            ("fullscreen", Fullscreen), ("window-size", WindowSize), ("monitor", Monitor), ("fill-screen", FillScreen),
            ("render-scale", RenderScale), ("upscaling", Upscaling), ("sharpness", Sharpness),
            ("anti-alias", AntiAlias), ("anisotropic", Anisotropic), ("frame-rate", FrameRate), ("fps-counter", FpsCounter),
            ("beginner", Beginner), ("ball-size", BallSize), ("ball-bounce", BallBounce), ("gravity", Gravity),
            ("game-speed", GameSpeed), ("endless-match", EndlessMatch), ("keepers", Keepers),
            ("crowd", Crowd), ("retro-sound", RetroSound), ("menu-music", MenuMusic),
            ("big-head", BigHead), ("post-color", PostColor),
            ("camera-height", CameraHeight), ("camera-distance", CameraDistance), ("camera-zoom", CameraZoom),
        };
        if (NetWidth > 0)
            options.AddRange(new (string, object)[]
            {
                ("net-width", NetWidth), ("net-height", NetHeight), ("net-depth", NetDepth), ("net-roof", NetRoof),
                ("net-pole-height", NetPoleHeight), ("net-pole-back", NetPoleBack), ("net-lift", NetLift),
            });
        options.AddRange(new (string, object)[] { ("net-softness", softness), ("net-tightness", tightness), ("net-bounce", bounce) });
        return options.Select(o => $"--{o.Name}=" + (o.Value is bool on ? (on ? "1" : "0") : Convert.ToString(o.Value, CultureInfo.InvariantCulture)));
    }

    /// <summary>The Random net softness: one style for this match. Kept apart, as it needs the WPF window's table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (double, double, int) MatchNetStyle() => GoalNetWindow.RandomStyle();
}
