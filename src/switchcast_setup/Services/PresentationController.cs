namespace Melraren.Services;

/// <summary>
/// Owns the Present-mode backstop services — cursor lock and the desktop window
/// catcher — so their lifetime is tied to Present mode. Present mode is the sole
/// trigger: EnterPresentMode starts them, ExitPresentMode and EnterMirrorMode stop them.
/// </summary>
public sealed class PresentationController : IDisposable
{
    private readonly CursorLockService _cursorLock = new();
    private readonly WindowCatcherService _windowCatcher = new();
    private bool _cursorLockEnabled = true;
    private bool _windowCatcherEnabled = true;

    public bool PresentModeActive { get; private set; }

    /// <summary>Raised when Present mode flips (for tray/UI state) — value = active.</summary>
    public event Action<bool>? PresentModeChanged;

    /// <summary>
    /// Apply the configured backstop toggles. If Present mode is active right now,
    /// start/stop the services immediately to match the new setting; otherwise the
    /// settings are remembered and applied on the next Present-mode entry.
    /// </summary>
    public void Configure(bool cursorLock, bool windowCatcher)
    {
        _cursorLockEnabled = cursorLock;
        _windowCatcherEnabled = windowCatcher;
        if (!PresentModeActive) return;

        if (cursorLock) _cursorLock.Start(); else _cursorLock.Stop();
        if (windowCatcher) _windowCatcher.Start(); else _windowCatcher.Stop();
    }

    /// <summary>
    /// Mirror mode + backstops off. This is the "keep watching" default and the safe
    /// fallback when a session drops.
    /// </summary>
    public bool EnterMirrorMode()
    {
        int monitors = DisplayService.AttachedDisplayCount();
        Log.Info($"Mirror mode requested (monitors detected: {monitors}, currently extended: {DisplayService.IsCurrentlyExtended()})");
        if (monitors < 2)
            Log.Warn("Monitor count reads as 1 (drivers under-report while cloning) - attempting the switch anyway.");
        SetPresentMode(false);
        DisplayService.SwitchToMirror();
        return true;
    }

    /// <summary>
    /// Present mode: extend the displays and (per settings) start the backstop services.
    /// </summary>
    public bool EnterPresentMode()
    {
        int monitors = DisplayService.AttachedDisplayCount();
        Log.Info($"Present mode requested (monitors detected: {monitors}, currently extended: {DisplayService.IsCurrentlyExtended()})");
        if (monitors < 2)
            Log.Warn("Monitor count reads as 1 (drivers under-report while cloning) - attempting the switch anyway.");
        DisplayService.SwitchToExtend();
        SetPresentMode(true);
        if (_windowCatcherEnabled) _windowCatcher.SweepNow();
        return true;
    }

    /// <summary>"Window stuck? Fix in Present mode" — one-off sweep back onto the audience display.</summary>
    public void FixStuckWindows() => _windowCatcher.SweepNow();

    /// <summary>
    /// Drop the Present-mode services without touching the display setup.
    /// </summary>
    public void ExitPresentMode()
    {
        SetPresentMode(false);
    }

    private void SetPresentMode(bool active)
    {
        if (PresentModeActive == active) return;
        PresentModeActive = active;

        if (active)
        {
            if (_cursorLockEnabled) _cursorLock.Start();
            if (_windowCatcherEnabled) _windowCatcher.Start();
        }
        else
        {
            _cursorLock.Stop();
            _windowCatcher.Stop();
        }

        PresentModeChanged?.Invoke(active);
    }

    public void Dispose()
    {
        _cursorLock.Dispose();
        _windowCatcher.Dispose();
    }
}
