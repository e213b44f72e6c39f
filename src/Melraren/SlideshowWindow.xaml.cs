using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Melraren.Interop;
using Melraren.Models;
using Melraren.Services;
using LibVLCSharp.Shared;

namespace Melraren;

public partial class SlideshowWindow : Window
{
    private readonly IContentSource _contentSource;
    // Which monitor the slides should be shown on.
    private readonly SlideshowMonitor _monitorPreference;
    private readonly DispatcherTimer _autoplayTimer;
    private readonly DispatcherTimer _reloadDebounce;

    private List<SlideItem> _deck = new();
    private int _currentIndex;
    private bool _isPaused;
    private bool _closed;

    private LibVLC? _libVLC;
    private MediaPlayer? _mediaPlayer;
    private Media? _currentMedia;
    private bool _vlcReady;
    private bool _vlcFailed;
    private long _pendingSeekMs;
    // HWND of this window, captured after Source is initialised.
    private IntPtr _hwnd;

    // Video position saved when the window is hidden for Mirror mode, together with the slide it
    // belongs to, so that slide can restart from the same point when the window is shown again.
    private long _savedVideoMs;
    private int _savedVideoIndex = -1;

    // Display settling after a Present (see ShowForPresent): playback resumes only once the window
    // has been checked on its target monitor.
    private const int MaxSettleAttempts = 15; // ~15s up to showing anyway with no usable monitor

    // After the window has been verified or corrected, its placement is re-checked for this many
    // ticks; every correction restarts the count.
    private const int GuardTicks = 10;
    // Hard cap on placement corrections per settle run; after that the settle gives up.
    private const int MaxCorrections = 5;
    private DispatcherTimer? _settleTimer;
    private DispatcherTimer? _pictureGrace;
    private int _settleAttempts;
    private int _guardRemaining;
    private int _corrections;
    private bool _settling;
    private bool _resumePending;

    // Current slide's mute flag, re-applied once playback actually starts (see ApplyMuteState).
    private bool _currentMute;

    public IReadOnlyList<SlideItem> Deck => _deck;
    public int CurrentIndex => _currentIndex;
    public bool IsPaused => _isPaused;

    // Fired after each deck load completes.
    public event Action? DeckLoaded;

    // Fired whenever the displayed slide changes. The control window hangs its thumbnail-strip
    // highlight off this so the two surfaces stay in step.
    public event Action<int>? SlideChanged;

    // Fired when the pause state toggles, so the control window can keep its play/pause button in
    // sync regardless of who triggered the change.
    public event Action<bool>? PauseStateChanged;

    public SlideshowWindow(IContentSource contentSource, SlideshowMonitor monitorPreference)
    {
        InitializeComponent();
        _contentSource = contentSource;
        _monitorPreference = monitorPreference;

        _autoplayTimer = new DispatcherTimer();
        _autoplayTimer.Tick += (_, _) => AdvanceToNextSlide();

        // Debounce for content changes: reload the deck once no further change has arrived for
        // two seconds.
        _reloadDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _reloadDebounce.Tick += async (_, _) =>
        {
            // Stopped before the await so the timer does not tick again during a slow load.
            _reloadDebounce.Stop();
            await LoadDeckAsync();
        };
        _contentSource.DeckChanged += OnDeckChangedExternally;

        KeyDown += SlideshowWindow_KeyDown;

        // The window is shown from the constructor, before any deck has loaded.
        PositionOnTargetScreen();
        _ = InitializeAsync();
    }

    // Load the deck up front, then set up LibVLC in the background so the window can show
    // straight away. Video slides that come up before LibVLC is ready show an empty video
    // surface; they start playing once it's initialised.
    private async System.Threading.Tasks.Task InitializeAsync()
    {
        await LoadDeckAsync();

        // Core.Initialize has to happen before any LibVLC instance is created, so both steps
        // run on the same background thread.
        try
        {
            (LibVLC libVLC, MediaPlayer mediaPlayer) = await System.Threading.Tasks.Task.Run(() =>
            {
                Core.Initialize();
                var lib = new LibVLC();
                return (lib, new MediaPlayer(lib));
            });

            // The window may have closed during the await; the new instances are not kept in that
            // case.
            if (_closed)
            {
                // Window was closed while LibVLC was still spinning up - hand them straight back.
                mediaPlayer.Dispose();
                libVLC.Dispose();
                return;
            }

            _libVLC = libVLC;
            _mediaPlayer = mediaPlayer;
            SlideVideo.MediaPlayer = _mediaPlayer;

            // These handlers fire on a VLC thread; hop to the UI thread for the actual slide logic.
            _mediaPlayer.EndReached += (_, _) => Dispatcher.BeginInvoke(OnVideoEnded);
            _mediaPlayer.Playing += (_, _) => Dispatcher.BeginInvoke(ApplyMuteState);

            _vlcReady = true;

            // If the current slide is a video that came up before LibVLC was ready, show it again
            // now that it can actually play.
            if (_deck.Count > 0 && _deck[_currentIndex].Type == SlideType.Video)
            {
                ShowCurrentSlide();
            }
        }
        catch (Exception ex)
        {
            // A stray DLL / unsupported platform / missing runtime component shouldn't take the
            // whole app down - image slides still work fine without video.
            Log.Error("LibVLC initialization failed - videos will be skipped", ex);
            _vlcFailed = true;
            // Showing the video slide again now that LibVLC has failed lets ShowCurrentSlide skip
            // it.
            if (!_closed && _deck.Count > 0 && _deck[_currentIndex].Type == SlideType.Video)
            {
                ShowCurrentSlide();
            }
        }
    }

    private void OnDeckChangedExternally()
    {
        // DeckChanged may be raised off the UI thread. Stop then Start restarts the two-second
        // window on each change.
        Dispatcher.BeginInvoke(() =>
        {
            _reloadDebounce.Stop();
            _reloadDebounce.Start();
        });
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // WM_DISPLAYCHANGE arrives whenever the display topology changes; see WndProc.
        var src = System.Windows.Interop.HwndSource.FromHwnd(_hwnd);
        src?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_DISPLAYCHANGE && _settling)
        {
            // The display layout changed mid-settle: re-check the placement once the window
            // manager has processed the same notification.
            Dispatcher.BeginInvoke(() =>
            {
                if (_settling) TrySettle();
            });
        }
        // handled is left false, so the message still gets normal processing.
        return IntPtr.Zero;
    }

    // The monitor this window is SUPPOSED to be on - the primary, or else the first non-primary
    // monitor (falling back to the primary). Null only when no monitor can be found.
    private DisplayService.MonitorRect? ResolveTargetMonitor()
    {
        var monitors = DisplayService.GetMonitors();
        if (monitors.Count == 0) return null;

        // With no monitor flagged primary, the first monitor stands in for it.
        var primary = monitors.Find(m => m.IsPrimary) ?? monitors[0];
        if (_monitorPreference == SlideshowMonitor.Primary)
            return primary;

        return monitors.Find(m => !m.IsPrimary) ?? primary;
    }

    // We don't ask WPF where the screen is: Show() first so the HWND exists, resolve the physical
    // target ourselves, then let PlaceOnMonitor resize/reposition us directly.
    private void PositionOnTargetScreen()
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Show() runs OnSourceInitialized, which sets _hwnd. Before that, PlaceOnMonitor and
        // IsPlacedOn do nothing.
        Show();

        var target = ResolveTargetMonitor();
        if (target != null) PlaceOnMonitor(target);
    }

    private void PlaceOnMonitor(DisplayService.MonitorRect monitor)
    {
        if (_hwnd == IntPtr.Zero) return;

        if (!IsVisible) Show();
        // SetWindowPos positions the window in its normal state, so a maximized or minimized state
        // is cleared first.
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;

        var b = monitor.Bounds;
        NativeMethods.SetWindowPos(_hwnd, IntPtr.Zero, b.Left, b.Top, monitor.Width, monitor.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
    }

    // True when the window is actually VISIBLE on `monitor`. A hidden window never counts.
    private bool IsPlacedOn(DisplayService.MonitorRect monitor)
    {
        if (_hwnd == IntPtr.Zero || !IsVisible) return false;
        if (!NativeMethods.GetWindowRect(_hwnd, out var r)) return false;

        var b = monitor.Bounds;
        // Integer centre, e.g. Left 1920 and Right 3840 give cx 2880.
        var cx = (r.Left + r.Right) / 2;
        var cy = (r.Top + r.Bottom) / 2;
        var inside = cx >= b.Left && cx < b.Right && cy >= b.Top && cy < b.Bottom;
        // The window's centre must lie on the monitor and its size must (nearly) match it; a few
        // pixels of slack are allowed on both width and height.
        var widthOk = r.Right - r.Left >= monitor.Width - 4;
        var heightOk = r.Bottom - r.Top >= monitor.Height - 4;
        return inside && widthOk && heightOk;
    }

    private string DescribeWindowRect()
    {
        if (_hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(_hwnd, out var r)) return "(no hwnd)";
        return $"({r.Left},{r.Top})-({r.Right},{r.Bottom}) visible={IsVisible} state={WindowState}";
    }

    // Called when the slideshow's monitor is handed to the display mirror: stop any settling and
    // autoplay, remember the position of a playing video, stop playback and hide the window.
    public void HideForMirror()
    {
        // Cancels any pending resume so a settle or grace tick cannot restart playback while the
        // window is hidden.
        StopSettling();
        _resumePending = false;
        _pictureGrace?.Stop();

        _autoplayTimer.Stop(); // nothing to tick on while we're parked - restarted by ResumePlayback

        try
        {
            if (_mediaPlayer != null && _deck.Count > 0 && _deck[_currentIndex].Type == SlideType.Video)
            {
                // Negative player times clamp to 0, and a saved 0 is treated by ResumePlayback as
                // "no position".
                _savedVideoMs = Math.Max(0, _mediaPlayer.Time);
                _savedVideoIndex = _currentIndex; // belongs to the slide we're parked on, not the deck
            }
            _mediaPlayer?.Stop();
        }
        catch (Exception ex)
        {
            Log.Error("Stopping video for mirror failed", ex);
        }

        Hide();
        Log.Info("Slideshow hidden for Mirror mode (playback stopped).");
    }

    // Re-appearing after a Present. Playback resumes only once the window has been checked on its
    // target screen. Returns quickly; the settling happens on a timer.
    public void ShowForPresent()
    {
        _resumePending = true;
        StartSettling();
    }

    private void StartSettling()
    {
        _settling = true;
        _settleAttempts = 0;
        _corrections = 0;
        // -1 means no placement check has succeeded yet. It also keeps the secondary-monitor wait
        // above active only until the first verification or correction.
        _guardRemaining = -1; // not verified yet; the guard starts counting after the first check
        if (_settleTimer == null)
        {
            _settleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _settleTimer.Tick += (_, _) => TrySettle();
        }
        TrySettle();
        // TrySettle may already have finished the settle synchronously (give-up or exception), so
        // the timer starts only if settling is still on.
        if (_settling) _settleTimer.Start();
    }

    private void TrySettle()
    {
        // A tick or a posted display-change check can still arrive after StopSettling.
        if (!_settling) return;
        _settleAttempts++;
        try
        {
            var monitors = DisplayService.GetMonitors();
            var primary = monitors.Find(m => m.IsPrimary) ?? (monitors.Count > 0 ? monitors[0] : null);
            var other = monitors.Find(m => !m.IsPrimary);
            // A non-primary monitor counts as a second screen only if its top-left corner differs
            // from the primary's. A monitor reported at the primary's origin does not count.
            var twoMonitors = primary != null && other != null &&
                              (other.Bounds.Left != primary.Bounds.Left || other.Bounds.Top != primary.Bounds.Top);

            // A secondary monitor is wanted but none is usable yet: keep waiting, and after
            // MaxSettleAttempts ticks fall back to the primary.
            if (_monitorPreference != SlideshowMonitor.Primary && !twoMonitors && _guardRemaining < 0)
            {
                // Ticks come once a second, so _settleAttempts doubles as elapsed seconds.
                // Returning here skips placement, the resume and the guard entirely while waiting.
                if (_settleAttempts < MaxSettleAttempts) return;
                Log.Warn($"No usable secondary monitor after {_settleAttempts}s (monitors: {string.Join("; ", monitors)}) - showing on the primary as a fallback.");
            }

            var monitor = ResolveTargetMonitor();
            // With no monitor at all, settling stays on and the next tick tries again.
            if (monitor == null) return;

            if (!IsPlacedOn(monitor))
            {
                if (_corrections >= MaxCorrections)
                {
                    Log.Error($"Placement still wrong after {_corrections} corrections - giving up. " +
                              $"Window: {DescribeWindowRect()}, target: {monitor}, " +
                              $"monitors: {string.Join("; ", monitors)}", null);
                    FinishSettling();
                    return;
                }

                _corrections++;
                PlaceOnMonitor(monitor);
                Log.Info($"Placement correction {_corrections}: window now {DescribeWindowRect()}, target {monitor} (attempt {_settleAttempts}).");
                // Every correction restarts the full guard count. The settle can only finish after
                // GuardTicks consecutive ticks with no correction, or after MaxCorrections.
                _guardRemaining = GuardTicks;
            }
            else if (_guardRemaining < 0)
            {
                Log.Info($"Slideshow verified on {monitor} (attempt {_settleAttempts}).");
                _guardRemaining = GuardTicks;
            }

            // Resume playback one second after the first placement check, giving the window time
            // to settle.
            if (_resumePending)
            {
                _resumePending = false;
                // The local copy lets the tick handler stop the timer it belongs to, even after
                // _pictureGrace has been replaced by a later settle run. HideForMirror can only
                // stop the most recent one through the field.
                var pictureGrace = _pictureGrace = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                pictureGrace.Tick += (_, _) =>
                {
                    pictureGrace.Stop();
                    ResumePlayback();
                };
                pictureGrace.Start();
            }

            // The guard counts down one per tick. When it reaches zero with the placement still
            // correct, the settle finishes.
            if (_guardRemaining > 0)
            {
                _guardRemaining--;
                return; // keep guarding; window is as settled as it can be right now
            }

            FinishSettling();
        }
        catch (Exception ex)
        {
            Log.Error("Display settle attempt failed", ex);
            FinishSettling();
        }
    }

    private void FinishSettling()
    {
        // Read before StopSettling. If the settle ends before the grace timer was scheduled (e.g.
        // an exception on the first tick), playback resumes straight away.
        var resume = _resumePending;
        _resumePending = false;
        StopSettling();
        Log.Info($"Display settle finished after {_settleAttempts} check(s).");
        if (resume) ResumePlayback();
    }

    private void StopSettling()
    {
        _settling = false;
        _settleTimer?.Stop();
    }

    private void ResumePlayback()
    {
        if (_deck.Count == 0) return;
        var slide = _deck[_currentIndex];
        if (slide.Type == SlideType.Image)
        {
            if (!_isPaused)
            {
                // A duration of 0 or less still shows the slide for 1 second.
                _autoplayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, slide.DurationSeconds));
                _autoplayTimer.Start();
            }
        }
        else
        {
            // Reopened on the slide that owns the saved position: restart exactly there. On any
            // other slide the video starts from the beginning.
            if (_savedVideoIndex == _currentIndex && _savedVideoMs > 0)
                _pendingSeekMs = _savedVideoMs;
            // The saved position is used at most once and is discarded even when the current slide
            // is a different one.
            _savedVideoIndex = -1;
            _savedVideoMs = 0;
            ShowCurrentSlide();
        }
        Log.Info("Playback resumed after display settle.");
    }

    private async System.Threading.Tasks.Task LoadDeckAsync()
    {
        try
        {
            var loaded = await _contentSource.GetCurrentDeckAsync();
            Log.Info($"Slides loaded: {loaded.Count}");
            _deck = loaded;

            if (_deck.Count == 0)
            {
                _autoplayTimer.Stop();
                _mediaPlayer?.Stop();
                SlideImage.Visibility = Visibility.Collapsed;
                SlideVideo.Visibility = Visibility.Collapsed;
                EmptyDeckMessage.Text = "No slides found.\nAdd images or videos to the content folder,\nor connect Google Slides in Settings.";
                EmptyDeckMessage.Visibility = Visibility.Visible;
                DeckLoaded?.Invoke();
                return;
            }

            EmptyDeckMessage.Visibility = Visibility.Collapsed;

            // Keep the current position across reloads; start over only if it lies past the end
            // of the new deck.
            if (_currentIndex >= _deck.Count)
                _currentIndex = 0;

            DeckLoaded?.Invoke();
            // Hidden for Mirror mode: playback stays stopped until ResumePlayback, which starts a
            // video slide itself; an image slide is still put up so the window reopens on it.
            if (IsVisible || _deck[_currentIndex].Type == SlideType.Image)
                ShowCurrentSlide();
            // Putting up an image slide while hidden starts the autoplay timer in
            // ShowCurrentSlide, so it is stopped again here.
            if (!IsVisible)
                _autoplayTimer.Stop();
        }
        catch (Exception ex)
        {
            Log.Error("LoadDeckAsync failed", ex);
        }
    }

    private void ShowCurrentSlide()
    {
        if (_deck.Count == 0) return;

        var slide = _deck[_currentIndex];
        // Both are stopped first so the previous slide's timer or end-of-video event cannot
        // advance the new slide.
        _autoplayTimer.Stop();
        _mediaPlayer?.Stop();

        if (slide.Type == SlideType.Image)
        {
            SlideVideo.Visibility = Visibility.Collapsed;
            SlideImage.Visibility = Visibility.Visible;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file at EndInit, so the file is not kept open. Freeze
                // makes the bitmap read-only and usable across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(slide.FilePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                SlideImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to load image '{slide.FilePath}'", ex);
            }

            if (!_isPaused)
            {
                _autoplayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, slide.DurationSeconds));
                _autoplayTimer.Start();
            }
        }
        else
        {
            if (!_vlcReady)
            {
                // LibVLC failed to start: skip the video, unless the deck has no image slide to
                // move on to.
                if (_vlcFailed && !_isPaused && _deck.Exists(s => s.Type == SlideType.Image))
                {
                    AdvanceToNextSlide();
                    return;
                }

                // LibVLC hasn't finished initialising yet. Show a blank video surface rather than
                // crashing on a null player; once LibVLC is ready this slide is shown again.
                SlideImage.Visibility = Visibility.Collapsed;
                SlideVideo.Visibility = Visibility.Visible;
                // Fired even though nothing plays, so the control window's highlight still follows
                // the index.
                SlideChanged?.Invoke(_currentIndex);
                return;
            }

            SlideImage.Visibility = Visibility.Collapsed;
            SlideVideo.Visibility = Visibility.Visible;

            // The previous slide's media is released before the player gets a new one.
            _currentMedia?.Dispose();
            _currentMedia = new Media(_libVLC!, slide.FilePath, FromType.FromPath);
            // Recorded before Play so the Playing event's ApplyMuteState reads THIS slide's flag
            // (the event is posted and can fire after Play returns).
            _currentMute = slide.Mute;
            if (slide.Mute)
            {
                _currentMedia.AddOption(":no-audio");
            }
            // Applied before Play as well as on Playing, in case the player resets mute or volume
            // when playback starts.
            ApplyMuteState();
            _mediaPlayer!.Play(_currentMedia);

            if (_pendingSeekMs > 0)
            {
                // Resume at the position saved before the window was hidden.
                _mediaPlayer.Time = _pendingSeekMs;
                _pendingSeekMs = 0;
            }
        }

        SlideChanged?.Invoke(_currentIndex);
    }

    // Applies the current slide's mute flag to the player (mute and volume).
    private void ApplyMuteState()
    {
        if (_mediaPlayer == null) return;
        try
        {
            _mediaPlayer.Mute = _currentMute;
            _mediaPlayer.Volume = _currentMute ? 0 : 100;
        }
        catch (Exception ex)
        {
            Log.Error("Applying mute state failed", ex);
        }
    }

    private void OnVideoEnded()
    {
        if (!_isPaused)
        {
            AdvanceToNextSlide();
        }
    }

    private void AdvanceToNextSlide()
    {
        if (_deck.Count == 0) return;
        // Wraps past the end, e.g. with 5 slides index 4 becomes 0.
        _currentIndex = (_currentIndex + 1) % _deck.Count;
        ShowCurrentSlide();
    }

    private void GoToPreviousSlide()
    {
        if (_deck.Count == 0) return;
        // Adding Count keeps the operand non-negative, e.g. with 5 slides index 0 becomes
        // (0-1+5)%5 = 4.
        _currentIndex = (_currentIndex - 1 + _deck.Count) % _deck.Count;
        ShowCurrentSlide();
    }

    // Public deck-control entry points, called by the control window when the user picks a
    // thumbnail or hits the transport buttons. Going to a specific slide pauses autoplay.
    public void JumpToSlide(int index)
    {
        // Out-of-range indexes are ignored and leave the pause state untouched.
        if (index < 0 || index >= _deck.Count) return;
        // Pausing first means PauseStateChanged fires before SlideChanged.
        SetPaused(true);
        _currentIndex = index;
        ShowCurrentSlide();
    }

    public void Pause() => SetPaused(true);

    public void Resume()
    {
        // Resuming while not paused does nothing, so it does not restart the current slide.
        if (!_isPaused) return;
        SetPaused(false);
        // ShowCurrentSlide restarts the autoplay timer for image slides and restarts a video
        // slide from its beginning.
        ShowCurrentSlide();
    }

    private void SetPaused(bool paused)
    {
        // No event is raised when the state does not change.
        if (_isPaused == paused) return;
        _isPaused = paused;
        // Unpausing does not restart the timer here; Resume does that through ShowCurrentSlide.
        if (paused) _autoplayTimer.Stop();
        PauseStateChanged?.Invoke(paused);
    }

    private void SlideshowWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        StopSettling();
        // Unsubscribed before disposal. The window disposes the content source it was given.
        _contentSource.DeckChanged -= OnDeckChangedExternally;
        (_contentSource as IDisposable)?.Dispose();
        _autoplayTimer.Stop();
        _reloadDebounce.Stop();
        _mediaPlayer?.Stop();
        // Released in order: current media, then player, then the LibVLC instance it was created
        // from.
        _currentMedia?.Dispose();
        _mediaPlayer?.Dispose();
        _libVLC?.Dispose();
        base.OnClosed(e);
    }
}
