/*
 * Checks that a saved config loads back with its values, that an unreadable config falls back to
 * defaults and is noted in the log, that the log rotates once it passes two megabytes, and that
 * ReadTail returns the last lines. Config and log both live under TestSetup.AppData, so each test
 * resets it first.
 */
using Melraren.Models;
using Melraren.Services;
using Xunit;

namespace Melraren.Tests;

public class ConfigAndLogTests
{
    private static string ConfigPath => Path.Combine(TestSetup.AppData, "config.json");
    private static string LogPath => Path.Combine(TestSetup.AppData, "logs", "switchcast.log");

    [Fact]
    public void SavedConfigLoadsBack()
    {
        TestSetup.ResetAppData();
        var config = new AppConfig { Role = AppRole.Standalone, SlideshowMonitor = SlideshowMonitor.Secondary, DefaultSlideDurationSeconds = 12 };
        config.Cloud.DeviceToken = "token-1";
        config.Hotkeys.MirrorMode = "Ctrl+Alt+M";

        AppConfigService.Save(config);
        var loaded = AppConfigService.Load();

        Assert.True(AppConfigService.Exists);
        Assert.Equal(AppRole.Standalone, loaded.Role);
        Assert.Equal(SlideshowMonitor.Secondary, loaded.SlideshowMonitor);
        Assert.Equal(12, loaded.DefaultSlideDurationSeconds);
        Assert.Equal("token-1", loaded.Cloud.DeviceToken);
        Assert.Equal("Ctrl+Alt+M", loaded.Hotkeys.MirrorMode);
        // Enums are written by name, not by number.
        Assert.Contains("\"Standalone\"", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void UnreadableConfigFallsBackToDefaults()
    {
        TestSetup.ResetAppData();
        Directory.CreateDirectory(TestSetup.AppData);
        // Deliberately broken JSON.
        File.WriteAllText(ConfigPath, "{ this is not json");

        var loaded = AppConfigService.Load();

        Assert.Equal(AppRole.Presenter, loaded.Role);
        Assert.Equal(8, loaded.DefaultSlideDurationSeconds);
        // The fallback is reported in the log, which ReadTail can show.
        Assert.Contains("config.json is unreadable", Log.ReadTail(50));
    }

    [Fact]
    public void LogRotatesPastTwoMegabytes()
    {
        TestSetup.ResetAppData();
        // Two 1 MiB lines take the file past 2 MiB, so the third write rotates it: the old file
        // keeps both big lines and the new file holds only the last entry.
        var big = new string('x', 1024 * 1024);
        Log.Info(big);
        Log.Info(big);
        Log.Info("after rotation");

        var old = Path.Combine(TestSetup.AppData, "logs", "switchcast.old.log");
        Assert.True(new FileInfo(old).Length > 2 * 1024 * 1024);
        Assert.True(new FileInfo(LogPath).Length < 1024);
        Assert.Contains("after rotation", File.ReadAllText(LogPath));
    }

    [Fact]
    public void ReadTailReturnsTheLastLines()
    {
        TestSetup.ResetAppData();
        // An empty log gives a message instead of an empty string.
        Assert.StartsWith("(log is empty", Log.ReadTail());
        for (var i = 1; i <= 10; i++) Log.Warn("line " + i);

        var tail = Log.ReadTail(3).Split(Environment.NewLine);

        Assert.Equal(3, tail.Length);
        Assert.EndsWith("[WARN] line 8", tail[0]);
        Assert.EndsWith("[WARN] line 10", tail[2]);
    }
}
