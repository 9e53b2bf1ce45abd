/*
 * Checks LauncherSettings' save and load of a JSON file next to the test binaries, the fallback to
 * defaults, size parsing and the game's command-line arguments. The settings are compared by their
 * serialized JSON, so every serialized property is checked without needing an Equals method.
 */
using System.Text.Json;
using Fifa08Launcher;

namespace Fifa08Launcher.Tests;

public class SettingsTests
{
    /// <summary>
    /// This field hides System.IO.File inside the class, which is why the file calls below spell
    /// out the namespace.
    /// </summary>
    private static readonly string File = Path.Combine(AppContext.BaseDirectory, "settings.json");

    [Fact]
    public void SavedSettingsLoadAgainAsTheyWere()
    {
        try
        {
            var saved = new LauncherSettings { Fullscreen = true, WindowSize = "1920x1080", NetSoftness = 2.5, GameData = @"D:\Game" };
            saved.Save();
            Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(LauncherSettings.Load()));
        }
        finally { System.IO.File.Delete(File); }
    }

    [Fact]
    public void NoFileOrABrokenOneGivesTheDefaults()
    {
        string defaults = JsonSerializer.Serialize(new LauncherSettings());
        System.IO.File.Delete(File);
        Assert.Equal(defaults, JsonSerializer.Serialize(LauncherSettings.Load()));
        try
        {
            // The JSON is cut off partway, so Load has to recover from a parse failure as well as
            // from a missing file.
            System.IO.File.WriteAllText(File, "{ \"WindowSize\": ");
            Assert.Equal(defaults, JsonSerializer.Serialize(LauncherSettings.Load()));
        }
        finally { System.IO.File.Delete(File); }
    }

    [Fact]
    public void TryParseSizeReadsWidthByHeightOnly()
    {
        Assert.True(LauncherSettings.TryParseSize("2560x1440", out int width, out int height));
        Assert.Equal((2560, 1440), (width, height));
        Assert.False(LauncherSettings.TryParseSize("Default", out _, out _));
        // A third part is rejected, so only exactly width×height is accepted.
        Assert.False(LauncherSettings.TryParseSize("1280x720x2", out _, out _));
    }

    [Fact]
    public void GameArgumentsCarryTheDataFolderTheChoicesAndASavedNetsSizes()
    {
        var settings = new LauncherSettings { Fullscreen = true, WindowSize = "1920x1080", Keepers = 2, NetSoftness = 2.5 };
        var arguments = settings.GameArguments(@"C:\FIFA 08\Game").ToList();
        // The data folder must be the first argument, even when its path contains spaces.
        Assert.Equal(@"--data=C:\FIFA 08\Game", arguments[0]);
        Assert.Contains("--fullscreen=1", arguments);
        Assert.Contains("--window-size=1920x1080", arguments);
        Assert.Contains("--keepers=2", arguments);
        Assert.Contains("--net-softness=2.5", arguments);
        // Net width and ball colour are sent only once they have been set.
        Assert.DoesNotContain(arguments, a => a.StartsWith("--net-width") || a.StartsWith("--ball-color"));

        settings.NetWidth = 800;
        settings.NetLift = -20;
        arguments = settings.GameArguments("Game").ToList();
        Assert.Contains("--net-width=800", arguments);
        // A negative lift is passed through with its sign.
        Assert.Contains("--net-lift=-20", arguments);
    }
}
