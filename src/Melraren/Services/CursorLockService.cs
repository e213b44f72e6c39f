using System.Runtime.InteropServices;
using Melraren.Interop;

namespace Melraren.Services;

/// <summary>
/// Locks the mouse into the primary screen's bounds while the slideshow is active. Uses two layers
/// of defense:
/// <list type="bullet">
/// <item>A foreground-change WinEvent hook that re-applies the lock the instant another window
///  (taskbar/system dialogs) steals focus, instead of waiting for the next poll.</item>
/// <item>A safety poll that catches anything the events miss (display config
///  changes, fullscreen toggles, sleep/resume).</item>
/// </list>
/// </summary>
public sealed class CursorLockService : IDisposable
{
    private readonly NativeMethods.WinEventDelegate _winEventProc;
    private readonly System.Threading.Timer _timer;
    private volatile bool _active;
    private IntPtr _foregroundHookId = IntPtr.Zero;

    public CursorLockService()
    {
        _winEventProc = ForegroundChangedCallback;
        _timer = new System.Threading.Timer(_ =>
        {
            if (_active) ApplyLock();
        }, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        if (_active) return;
        _active = true;

        if (_foregroundHookId == IntPtr.Zero)
        {
            _foregroundHookId = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, _winEventProc,
                0, 0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);
        }

        ApplyLock();
        _timer.Change(0, 200);
    }

    public void Stop()
    {
        _active = false;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);

        if (_foregroundHookId != IntPtr.Zero)
        {
            NativeMethods.UnhookWinEvent(_foregroundHookId);
            _foregroundHookId = IntPtr.Zero;
        }

        NativeMethods.ClipCursor(IntPtr.Zero);
    }

    private static void ApplyLock()
    {
        var width = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN);
        var height = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN);

        var clip = new NativeMethods.RECT { Left = 0, Top = 0, Right = width, Bottom = height };
        NativeMethods.ClipCursor(ref clip);
    }

    // Runs on a message thread provided by the OS; must not throw.
    private void ForegroundChangedCallback(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        try
        {
            if (_active) ApplyLock();
        }
        catch (Exception ex)
        {
            Log.Error("Cursor lock foreground callback threw", ex);
        }
    }

    public void Dispose()
    {
        Stop();
        _timer.Dispose();
    }
}
