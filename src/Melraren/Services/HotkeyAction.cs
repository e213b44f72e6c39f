using System.Collections.Generic;
using System.Threading.Tasks;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>Actions a global kiosk hotkey can trigger.</summary>
public enum HotkeyAction
{
    /// <summary>Switch to mirror (duplicate) mode.</summary>
    MirrorMode,

    /// <summary>Switch to extend mode.</summary>
    ExtendMode,

    /// <summary>Open the kiosk panel.</summary>
    JumpPanel,

    /// <summary>Emergency stop.</summary>
    EmergencyStop
}

/// <summary>
/// Where a display's live slide deck comes from.
/// </summary>
public interface IContentSource
{
    /// <summary>
    /// Returns the current slide deck.
    /// </summary>
    Task<List<SlideItem>> GetCurrentDeckAsync();

    /// <summary>
    /// Raised when the deck has changed.
    /// </summary>
    event System.Action DeckChanged;
}

/// <summary>
/// The Google Slides sync contract. Status text is exposed through
/// <see cref="StatusChanged"/>.
/// </summary>
public interface ISlideSyncService : System.IDisposable
{
    /// <summary>
    /// Starts the background poll.
    /// </summary>
    void StartPolling();

    /// <summary>
    /// Runs a sync immediately.
    /// </summary>
    Task<SyncResult> SyncNowAsync(bool force = false);

    /// <summary>
    /// Carries status text for display. It is declared nullable, so whoever raises it must allow
    /// for there being no subscribers.
    /// </summary>
    event System.Action<string>? StatusChanged;
}
