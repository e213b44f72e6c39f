namespace Melraren.Models;

/// <summary>
/// Which role this install runs in.
/// </summary>
public enum AppRole
{
    /// <summary>Kiosk: plays the slide content fullscreen.</summary>
    Presenter,

    /// <summary>Admin: edits the content and slide decks.</summary>
    Standalone
}

/// <summary>
/// Which Windows display the kiosk popout opens on:
/// - Auto picks the display automatically.
/// - Primary / Secondary force that specific display.
/// </summary>
public enum SlideshowMonitor
{
    Auto,

    /// <summary>The main monitor.</summary>
    Primary,

    /// <summary>A second monitor.</summary>
    Secondary
}
