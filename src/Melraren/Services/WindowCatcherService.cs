using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Melraren.Interop;

namespace Melraren.Services;

/// <summary>
/// While Present mode is on, moves windows of other processes that show up
/// on a secondary monitor back to the primary screen.
///
/// The show hook is registered in <see cref="Start"/> and removed in
/// <see cref="Stop"/>. Callback work is gated by the <see cref="_active"/> flag.
/// </summary>
public sealed class WindowCatcherService : IDisposable
{
    /// <summary>
    /// The delegates are kept in fields so native code never calls into a collected delegate.
    /// Passing a method group straight to SetWinEventHook or EnumWindows would create a temporary
    /// delegate that the GC could reclaim while the hook is still registered.
    /// </summary>
    private readonly NativeMethods.WinEventDelegate _winEventProc;
    private readonly NativeMethods.EnumWindowsProc _sweepProc;

    /// <summary>
    /// Powers Present mode. While false, the callbacks return immediately
    /// without touching anything. While true, every window show-event
    /// triggers SnapBackIfMisplaced().
    /// </summary>
    private volatile bool _active;

    // Show-event hook handle. IntPtr.Zero = not registered.
    private IntPtr _showHookId = IntPtr.Zero;

    public WindowCatcherService()
    {
        _winEventProc = WindowShownCallback;
        _sweepProc = SweepCallback;
    }

    // -------- lifecycle ------------------------------------------------------

    /// <summary>
    /// Arms Present mode. Registers the SHOW hook if it isn't registered yet and
    /// flips <see cref="_active"/> so incoming windows get snapped to primary.
    /// </summary>
    public void Start()
    {
        // Repeated Start calls return here, so a second hook is never registered.
        if (_active)
            return;

        // The flag is set before the hook exists, so the first events delivered after registration
        // are not dropped.
        _active = true;

        if (_showHookId == IntPtr.Zero)
        {
            // Zeros for process and thread mean all of them. With out-of-context delivery,
            // callbacks arrive through this thread's message loop. Skipping our own process cuts
            // our own show events, but the sweep still needs IsOwnProcessWindow.
            _showHookId = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_OBJECT_SHOW,
                NativeMethods.EVENT_OBJECT_SHOW,
                IntPtr.Zero,
                _winEventProc,
                0,
                0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);
        }
    }

    /// <summary>
    /// Disarms Present mode. Flips <see cref="_active"/> false and removes
    /// the SHOW hook.
    /// </summary>
    public void Stop()
    {
        // The flag is cleared first so already-scheduled rechecks and queued callbacks see false
        // and do nothing.
        _active = false;

        if (_showHookId != IntPtr.Zero)
        {
            NativeMethods.UnhookWinEvent(_showHookId);
            _showHookId = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Walks every top-level window once, so windows that were already on
    /// screen before Present mode started get caught too. No-op when not in
    /// Present mode.
    /// </summary>
    public void SweepNow()
    {
        if (!_active)
        {
            Log.Info("Not in Present mode - sweep skipped.");
            return;
        }
        // EnumWindows is synchronous: every SweepCallback runs on this thread before it returns.
        NativeMethods.EnumWindows(_sweepProc, IntPtr.Zero);
    }

    private bool SweepCallback(IntPtr hwnd, IntPtr lParam)
    {
        try
        {
            SnapBackIfMisplaced(hwnd);
        }
        catch (Exception ex)
        {
            Log.Error("Sweep callback threw", ex);
        }
        // Returning true keeps enumerating, so one failing window doesn't end the sweep.
        // Exceptions must not cross back into native code.
        return true;
    }

    // -------- callback -------------------------------------------------------

    private void WindowShownCallback(
        IntPtr hWinEventHook,
        uint eventType,
        IntPtr hwnd,
        int idObject,
        int idChild,
        uint dwEventThread,
        uint dwmsEventTime)
    {
        try
        {
            // Do nothing when not in Present mode.
            if (!_active)
                return;

            // Only object (window), not child control.
            if (idObject != NativeMethods.OBJID_WINDOW || idChild != NativeMethods.CHILDID_SELF)
                return;

            // Fast path - catch it the moment it appears.
            SnapBackIfMisplaced(hwnd);

            // Check once more 250ms later.
            ScheduleDelayedRecheck(hwnd);
        }
        catch (Exception ex)
        {
            Log.Error("Window-shown callback threw", ex);
        }
    }

    /// <summary>
    /// Runs SnapBackIfMisplaced once more after 250ms (if still active).
    /// One-shot Timer with Timeout.Infinite; disposes after firing.
    /// </summary>
    private void ScheduleDelayedRecheck(IntPtr hwnd)
    {
        System.Threading.Timer? t = null;
        // The callback captures t so the timer can dispose itself. The null-conditional covers a
        // read that happens before the assignment completes.
        t = new System.Threading.Timer(_ =>
        {
            try
            {
                if (!_active)
                    return;
                SnapBackIfMisplaced(hwnd);
            }
            catch (Exception ex)
            {
                Log.Error("Delayed recheck threw", ex);
            }
            finally
            {
                t?.Dispose();
            }
        }, null, 250, Timeout.Infinite);
    }

    // -------- detection + snap-back ------------------------------------------

    /// <summary>
    /// Moves hwnd to the primary screen if it's currently on a secondary monitor.
    /// Called by WindowShownCallback, by the delayed recheck and by the sweep.
    /// </summary>
    private static void SnapBackIfMisplaced(IntPtr hwnd)
    {
        // The cheap rejections run first. A destroyed hwnd also fails IsWindowVisible, which
        // matters for the 250ms recheck.
        if (hwnd == IntPtr.Zero)
            return;
        if (!NativeMethods.IsWindowVisible(hwnd))
            return; // not visible - nothing to move

        if (IsChildWindow(hwnd))
            return; // never touch a child control (private WS_CHILD popup)
        if (IsOwnProcessWindow(hwnd))
            return; // skip our own windows (videos, dialogs) - avoid loops
        if (IsShellWindow(hwnd))
            return; // never touch the taskbar

        // The screen holding the largest part of the window counts, so a window straddling
        // monitors stays put when most of it is on primary.
        var hwndScreen = Screen.FromHandle(hwnd);
        var primaryScreen = Screen.PrimaryScreen!;

        if (Equals(hwndScreen, primaryScreen))
            return; // already on primary, nothing to do

        // Move to the primary screen's TOP-LEFT, NOT centered.
        var primaryBounds = primaryScreen.Bounds;
        // SWP_NOSIZE makes the zero width and height ignored, SWP_NOZORDER ignores the zero
        // insert-after handle, and SWP_NOACTIVATE avoids stealing focus. For a primary screen at
        // (0,0), the window lands at (50,50).
        var ok = NativeMethods.SetWindowPos(
            hwnd,
            IntPtr.Zero,
            primaryBounds.Left + 50,      // 50 px offset so it's visible (not at the very corner)
            primaryBounds.Top + 50,
            0,
            0,
            NativeMethods.SWP_NOSIZE
                | NativeMethods.SWP_NOZORDER
                | NativeMethods.SWP_NOACTIVATE);

        if (!ok)
        {
            // Read before GetClassName so that call can't replace the error code.
            var err = Marshal.GetLastWin32Error();
            // Resolve class name only for diagnostics - cheap on failure path.
            var className = new StringBuilder(256);
            NativeMethods.GetClassName(hwnd, className, className.Capacity);
            Log.Warn(
                $"SetWindowPos failed on hwnd {hwnd} (class: {className}) - Win32 error: {err} (0 usually means UIPI/elevation)");
        }
    }

    /// <summary>True if the window's WS_CHILD flag is set (private/hidden child popup).</summary>
    private static bool IsChildWindow(IntPtr hwnd)
    {
        var style = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE);
        return (style & NativeMethods.WS_CHILD) != 0;
    }

    /// <summary>True if hwnd belongs to our process (Melraren, VLC, dialogs, etc.).</summary>
    private static bool IsOwnProcessWindow(IntPtr hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        return pid == Environment.ProcessId;
    }

    /// <summary>
    /// True for the Explorer taskbar: Shell_TrayWnd on the primary monitor
    /// and Shell_SecondaryTrayWnd on secondary monitors.
    /// </summary>
    private static bool IsShellWindow(IntPtr hwnd)
    {
        var classNameBuffer = new StringBuilder(256);
        NativeMethods.GetClassName(hwnd, classNameBuffer, classNameBuffer.Capacity);
        var cls = classNameBuffer.ToString();
        // The comparison is an exact, case-sensitive class-name match.
        return cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    /// <summary>
    /// Stop is repeatable, so Dispose after Stop is harmless.
    /// </summary>
    public void Dispose() => Stop();
}
