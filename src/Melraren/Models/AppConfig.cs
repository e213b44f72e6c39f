using System.IO;
using System.Text.Json.Serialization;

namespace Melraren.Models;

public class AppConfig
{
    /// <summary>How this install runs: Presenter or Standalone.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppRole Role { get; set; } = AppRole.Presenter;

    /// <summary>Which display the kiosk popout plays on.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SlideshowMonitor SlideshowMonitor { get; set; } = SlideshowMonitor.Auto;

    public string ContentFolder { get; set; } = string.Empty;

    public int DefaultSlideDurationSeconds { get; set; } = 8;

    public bool MuteAllVideos { get; set; } = true;

    /// <summary>
    /// The content folder in use: <see cref="ContentFolder"/>, or
    /// LocalApplicationData\Melraren\Slides when that is empty.
    /// </summary>
    [JsonIgnore]
    public string EffectiveContentFolder =>
        string.IsNullOrWhiteSpace(ContentFolder)
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Melraren", "Slides")
            : ContentFolder;

    public bool CursorLockEnabled { get; set; } = true;

    public bool WindowCatcherEnabled { get; set; } = true;

    public bool StartSlideshowOnLaunch { get; set; }

    public bool StartupOptOut { get; set; }

    public HotkeySettings Hotkeys { get; set; } = new();

    /// <summary>Cloud slide-sync settings.</summary>
    public CloudConfig Cloud { get; set; } = new();

    /// <summary>Google Slides sync settings.</summary>
    public GoogleSyncConfig GoogleSync { get; set; } = new();

    /// <summary>Base URL of the update feed.</summary>
    public string UpdateFeedUrl { get; set; } = "https://feed.example";

    /// <summary>Automatic update checks on or off.</summary>
    public bool AutoUpdate { get; set; } = true;
}
