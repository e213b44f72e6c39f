using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Melraren.Models;
using Melraren.Services;

namespace Melraren;

/// <summary>
/// Melraren - a digital slideshow player with write-lock, mirror & remote-control capabilities.
/// Lives in the system tray; boots straight into the slideshow window.
/// </summary>
public partial class App : Application
{
    private TaskbarIcon? _trayIcon;
    private AppConfig _config = new();
    private KeyboardHookService? _keyboardHook;
    private PresentationController? _presentation;
    private SlideshowWindow? _slideshowWindow;
    private JumpPanelWindow? _jumpPanel;
    private bool _shuttingDown;
    // Set by "Stop slideshow" and the emergency stop: no respawn until something starts the slideshow.
    private bool _stoppedByUser;
    private UpdateService _updateService = new(string.Empty);
    private CloudSyncService? _cloudSync;
    private ISlideSyncService? _slideSync;
    private SettingsWindow? _settingsWindow;
    private Velopack.UpdateInfo? _stagedInfo;
    private string _stagedVersion = "";
    private bool _stagingInProgress;
    private string _scheduledWindow = "";
    private System.Windows.Threading.DispatcherTimer? _updateApplyTimer;
    private readonly Queue<DateTime> _dispatcherCrashes = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var firstRun = !AppConfigService.Exists;
        _config = AppConfigService.Load();
        Log.Info($"Melraren starting - role: {_config.Role}, first run: {firstRun}");

        // Boot continuity for the fleet: canonicalize + self-heal the Start-menu
        // shortcut and the Run-key entry on every launch.
        ShortcutService.RepairShortcuts();
        StartupService.EnsureDefaultRegistration(_config);
        _updateService = new UpdateService(_config.UpdateFeedUrl);

        // Kiosk units restart their own binary daily, and a graphical start window
        // would keep stealing the screen every morning. So an already-configured
        // screen does the pending-update handoff with NO UI: apply the downloaded
        // package and let Velopack relaunch the new version. A first run (nothing
        // staged, nothing configured) just moves on; failures are logged inside.
        if (_config.AutoUpdate && _updateService.TryApplyPendingUpdate())
        {
            _shuttingDown = true;
            Shutdown();
            return;
        }
        CheckForUpdatesInBackgroundAsync();

        // First launch: the activation window pairs this screen to a practice.
        // A screen that was configured but lost its token gets the pairing window
        // back instead of a broken start.
        bool paired = false;
        if (string.IsNullOrEmpty(_config.Cloud.DeviceToken))
        {
            var activation = new ActivationWindow(_config);
            if (!activation.ShowDialog().GetValueOrDefault())
            {
                Log.Info("Activation declined - exiting.");
                Shutdown();
                return;
            }
            paired = true;
            firstRun = false; // don't also pop the full settings window
        }

        _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
        _trayIcon.TrayMouseDoubleClick += (_, _) => OpenSettings();

        if (paired)
        {
            _trayIcon.ShowBalloonTip("Melraren", $"Connected to {_config.Cloud.PracticeName} - Melraren runs here in the tray.", BalloonIcon.Info);
        }

        // Self-healing: an unhandled exception must never take the slideshow down -
        // these machines are unattended and have no technician in the building.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("Unhandled dispatcher exception", args.Exception);
            _dispatcherCrashes.Enqueue(DateTime.UtcNow);
            while (_dispatcherCrashes.Count > 0 && DateTime.UtcNow - _dispatcherCrashes.Peek() > TimeSpan.FromMinutes(1))
            {
                _dispatcherCrashes.Dequeue();
            }
            if (_dispatcherCrashes.Count > 3)
            {
                Log.Error("Repeated dispatcher exceptions - letting the process restart.");
                return;
            }
            args.Handled = true;
        };

        _cloudSync = new CloudSyncService(_config);
        // Errors AND warnings reach Melraren Cloud's Events tab.
        Log.CloudSink = (level, message) => _cloudSync?.QueueEvent(level, message);
        // A fatal crash comes back through here so the watchdog's relaunch can
        // report what actually went wrong before the unit bounces.
        CrashGuard.FatalReporter = detail => _cloudSync?.ReportFatalAsync(detail) ?? Task.CompletedTask;
        // Only a Standalone screen self-heals a crashed slideshow.
        CrashGuard.ShouldRelaunch = () => _config.Role == AppRole.Standalone && !_shuttingDown;
        _cloudSync.RestartSlideshowRequested += () =>
            Dispatcher.BeginInvoke(RestartSlideshowFromCloud);
        _cloudSync.UpdateNowRequested += () =>
            Dispatcher.BeginInvoke(() => ApplyUpdateFromCloudAsync());
        _cloudSync.UnpairedRemotely += () => Dispatcher.BeginInvoke(() =>
        {
            _trayIcon?.ShowBalloonTip("Melraren", "This screen was unpaired from the dashboard - restarting into pairing.", BalloonIcon.Info);
            _shuttingDown = true;
            RelaunchService.RelaunchAndShutdown();
        });
        _cloudSync.ManagedSettingsChanged += () => Dispatcher.BeginInvoke(() =>
        {
            // The control plane pushed a new managed config - re-apply and, like the
            // manual comms-mode restart, recycle the slideshow window.
            ApplyConfigAndRecycleSlideshow(_config);
        });
        _cloudSync.UpdateInfoReceived += (latest, window) => Dispatcher.BeginInvoke(() => HandleUpdateInfo(latest, window));

        _cloudSync.Start();
        ApplyConfig(_config);

        // A fresh install should open the settings window once so the user sees it works.
        if (firstRun && _config.Role == AppRole.Standalone)
        {
            OpenSettings();
        }

        // Standalone screens always start right away; other roles only when
        // "start on launch" is set.
        if (_config.Role == AppRole.Standalone || _config.StartSlideshowOnLaunch)
        {
            StartSlideshow();
        }
    }

    private void ApplyConfig(AppConfig config)
    {
        _config = config;
        _cloudSync?.UseConfig(config);

        if (config.Role == AppRole.Standalone)
        {
            _presentation ??= new PresentationController();
            if (_keyboardHook is null)
            {
                _keyboardHook = new KeyboardHookService();
                // Run the action after the hook callback has returned: a slow one would get the hook removed.
                _keyboardHook.HotkeyPressed += action => Dispatcher.BeginInvoke(() => OnHotkey(action));
                if (!_keyboardHook.Start())
                {
                    // Unattended kiosk with no working keyboard hook = stuck in mirror with
                    // no recovery. Shout about it instead of failing quietly.
                    MessageBox.Show("Melraren could not install its keyboard hook - the macro pad keys won't work. See the log for details.", "Melraren", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            _keyboardHook.SetBindings(ParseHotkeyBindings(config.Hotkeys));
            _presentation.Configure(config.CursorLockEnabled, config.WindowCatcherEnabled);
        }
        else
        {
            _keyboardHook?.Dispose();
            _keyboardHook = null;
            _presentation?.Dispose();
            _presentation = null;
        }

        _updateService = new UpdateService(config.UpdateFeedUrl);
        StartSlideSync();
        BuildTrayMenu();
    }

    /// <summary>
    /// Google Slides sync per the GoogleSync settings: a link-shared deck ("PublicLink") or the
    /// Slides API. Its playlist.json reaches the slideshow through the content folder's watcher.
    /// </summary>
    private void StartSlideSync()
    {
        _slideSync?.Dispose();
        _slideSync = null;
        if (!_config.GoogleSync.Enabled) return;

        _slideSync = _config.GoogleSync.Mode == "PublicLink"
            ? new PublicSlidesSyncService(_config.GoogleSync, _config.EffectiveContentFolder)
            : new GoogleSlidesSyncService(_config.GoogleSync, _config.EffectiveContentFolder);
        _slideSync.StartPolling();
    }

    private static Dictionary<HotkeyAction, HotkeyBinding> ParseHotkeyBindings(HotkeySettings settings)
    {
        var defaults = new HotkeySettings();
        var bindings = new Dictionary<HotkeyAction, HotkeyBinding>();

        void Add(HotkeyAction action, string combo, string fallback)
        {
            if (HotkeyBinding.TryParse(combo, out var parsed))
            {
                bindings[action] = parsed;
            }
            else if (HotkeyBinding.TryParse(fallback, out var fallbackParsed))
            {
                // A hand-edited config with a bad combo must not silently disable the hotkey.
                Log.Warn($"Hotkey '{combo}' for {action} is invalid - using default '{fallback}'.");
                bindings[action] = fallbackParsed;
            }
        }

        Add(HotkeyAction.MirrorMode, settings.MirrorMode, defaults.MirrorMode);
        Add(HotkeyAction.ExtendMode, settings.PresentMode, defaults.PresentMode);
        Add(HotkeyAction.JumpPanel, settings.JumpPanel, defaults.JumpPanel);
        Add(HotkeyAction.EmergencyStop, settings.EmergencyStop, defaults.EmergencyStop);
        return bindings;
    }

    private void BuildTrayMenu()
    {
        if (_trayIcon is null) return;
        var menu = new System.Windows.Controls.ContextMenu();

        if (_config.Role == AppRole.Standalone)
        {
            menu.Items.Add(MakeItem("Back to slideshow", EnterPresentMode, "\uE768", _config.Hotkeys.PresentMode));
            menu.Items.Add(MakeItem("Mirror my screen", EnterMirrorMode, "\uE7F4", _config.Hotkeys.MirrorMode));
            menu.Items.Add(MakeItem("Jump to slide…", ToggleJumpPanel, "\uE721", _config.Hotkeys.JumpPanel));
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(MakeItem("Start slideshow", () => StartSlideshow(), "\uE786"));
            menu.Items.Add(MakeItem("Stop slideshow", StopSlideshow, "\uE71A"));
            menu.Items.Add(MakeItem("Fix stuck windows", () => _presentation?.FixStuckWindows(), "\uE90F"));
            menu.Items.Add(new System.Windows.Controls.Separator());
        }
        else
        {
            menu.Items.Add(MakeItem("Restart slideshow", RestartSlideshowFromCloud, "\uE72C"));
            menu.Items.Add(new System.Windows.Controls.Separator());
        }

        menu.Items.Add(MakeItem("Settings…", OpenSettings, "\uE713"));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(MakeItem("Exit Melraren", () =>
        {
            _shuttingDown = true;
            Shutdown();
        }, "\uE7E8"));

        _trayIcon.ContextMenu = menu;
    }

    private System.Windows.Controls.MenuItem MakeItem(string header, System.Action action, string? glyph = null, string? gesture = null)
    {
        var item = new System.Windows.Controls.MenuItem
        {
            Header = header,
            InputGestureText = gesture ?? string.Empty
        };
        if (glyph is not null)
        {
            item.Icon = new System.Windows.Controls.TextBlock
            {
                Text = glyph,
                Style = (Style)FindResource("MenuGlyph")
            };
        }

        item.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error($"Tray action '{header}' failed", ex);
            }
        };
        return item;
    }

    private void OnHotkey(HotkeyAction action)
    {
        Log.Info($"Hotkey pressed: {action}");
        switch (action)
        {
            case HotkeyAction.MirrorMode:
                EnterMirrorMode();
                break;
            case HotkeyAction.ExtendMode:
                EnterPresentMode();
                break;
            case HotkeyAction.JumpPanel:
                ToggleJumpPanel();
                break;
            case HotkeyAction.EmergencyStop:
                EmergencyStop();
                break;
        }
    }

    /// <summary>Closes the jump panel and the slideshow and releases all input locks, so the user can reach the
    /// taskbar again.</summary>
    private void EmergencyStop()
    {
        Log.Warn("EMERGENCY STOP hotkey pressed - closing slideshow and releasing all locks.");
        _stoppedByUser = true;
        try { _jumpPanel?.Close(); } catch (Exception ex) { Log.Error("Emergency: closing panel failed", ex); }
        try { _slideshowWindow?.Close(); } catch (Exception ex) { Log.Error("Emergency: closing slideshow failed", ex); }
        _presentation?.ExitPresentMode();
        _trayIcon?.ShowBalloonTip("Melraren", "Slideshow stopped (emergency hotkey).", BalloonIcon.Info);
    }

    private void EnterMirrorMode()
    {
        if (_presentation?.EnterMirrorMode() == true)
        {
            // Hide (not close) so the media keeps playing - a client watching
            // themselves on a mirrored TV is the whole point of the experience.
            _slideshowWindow?.HideForMirror();
        }
    }

    private void EnterPresentMode()
    {
        if (_presentation?.EnterPresentMode() != true) return;

        if (_slideshowWindow is null)
        {
            StartSlideshow();
        }
        _slideshowWindow!.ShowForPresent();
    }

    private void StartSlideshow()
    {
        _stoppedByUser = false;
        if (_slideshowWindow is not null) return;

        var source = new LocalFolderContentSource(
            _config.EffectiveContentFolder,
            _config.DefaultSlideDurationSeconds,
            _config.MuteAllVideos);

        _slideshowWindow = new SlideshowWindow(source, _config.SlideshowMonitor);
        _slideshowWindow.Closed += OnSlideshowClosed;
    }

    /// <summary>
    /// Closes the slideshow window without starting another one. Deliberately
    /// does NOT go through ApplyConfigAndRecycleSlideshow - a save that arrives
    /// while the window is closing would respawn it and silently undo "Stop
    /// slideshow".
    /// </summary>
    private void StopSlideshow()
    {
        _stoppedByUser = true;
        _slideshowWindow?.Close();
    }

    /// <summary>
    /// The dashboard's "Restart slideshow" remote command. Closes the display window
    /// and has it re-created, or starts one if none is running.
    /// </summary>
    private void RestartSlideshowFromCloud()
    {
        Log.Info("Remote command: restarting the slideshow.");
        if (_slideshowWindow is not null)
        {
            // A Standalone screen respawns on its own through OnSlideshowClosed;
            // a Presenter screen gets re-created here after a short beat.
            var isPresenter = _config.Role == AppRole.Presenter;
            _slideshowWindow.Close();
            if (isPresenter)
            {
                // Let the close settle before re-creating, or the new window can
                // grab the old proportional placement instead of reading fresh.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    StartSlideshow();
                };
                timer.Start();
            }
            return;
        }
        StartSlideshow();
    }

    /// <summary>The dashboard's "Update now" command: check, download, apply, restart.</summary>
    private async Task ApplyUpdateFromCloudAsync()
    {
        try
        {
            if (!_updateService.IsConfigured) return;
            var result = await _updateService.CheckForUpdatesAsync();
            Log.Info("Remote update command: " + result.Message);
            if (result.UpdateAvailable && result.Info is not null)
            {
                await _updateService.DownloadAndApplyAsync(result.Info);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Remote update command failed", ex);
        }
    }

    private void OnSlideshowClosed(object? sender, EventArgs e)
    {
        _slideshowWindow = null;
        _jumpPanel?.Close();
        _jumpPanel = null;

        // Standalone screens heal themselves: any unexpected close brings the slideshow
        // back shortly (kiosks must never sit on a blank desktop).
        if (_config.Role == AppRole.Standalone && !_shuttingDown)
        {
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!_shuttingDown && !_stoppedByUser && _slideshowWindow is null)
                {
                    StartSlideshow();
                }
            };
            timer.Start();
        }
    }

    private void ToggleJumpPanel()
    {
        if (_jumpPanel is not null)
        {
            _jumpPanel.Close();
            _jumpPanel = null;
            return;
        }

        if (_slideshowWindow is null)
        {
            StartSlideshow();
        }
        _jumpPanel = new JumpPanelWindow(_slideshowWindow!, _config.EffectiveContentFolder);
        _jumpPanel.Closed += (_, _) => _jumpPanel = null;
        _jumpPanel.Show();
        _jumpPanel.Activate();
    }

    private void OpenSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }

        // Always edit a fresh copy from disk - only applying a save touches the running config.
        _settingsWindow = new SettingsWindow(AppConfigService.Load(), _updateService);
        _settingsWindow.Saved += ApplyConfigAndRecycleSlideshow;
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void ApplyConfigAndRecycleSlideshow(AppConfig config)
    {
        var wasRunning = _slideshowWindow is not null;
        ApplyConfig(config);

        // The display window bakes in monitor placement, FillScreen and the content
        // source at creation time, so a settings save recycles it. A Standalone
        // screen respawns it through OnSlideshowClosed; other roles re-create it here.
        if (wasRunning || config.Role == AppRole.Standalone)
        {
            _slideshowWindow?.Close();
            if (_config.Role == AppRole.Standalone)
            {
                return;
            }
            StartSlideshow();
        }
    }

    /// <summary>Background auto-update check shortly after launch (never blocks startup).</summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        if (_shuttingDown || !_config.AutoUpdate || !_updateService.IsConfigured) return;

        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            Log.Info("Startup update check: " + result.Message);
            if (result.UpdateAvailable && result.Info is not null)
            {
                await _updateService.DownloadAndStageAsync(result.Info);
                _stagedInfo = result.Info;
                _stagedVersion = result.Info.TargetFullRelease.Version.ToString();
                Log.Info($"Update v{_stagedVersion} staged - installs at the update window or next restart.");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Startup update check failed", ex);
        }
    }

    /// <summary>
    /// The target version rode in on the heartbeat reply: stage that package
    /// (once), and install it inside the update window.
    /// </summary>
    private async void HandleUpdateInfo(string latest, string window)
    {
        if (!_config.AutoUpdate || !_updateService.IsConfigured) return;
        if (!Version.TryParse(latest, out var latestVersion)) return;
        var current = typeof(App).Assembly.GetName().Version;
        if (current is null || latestVersion <= new Version(current.Major, current.Minor, current.Build)) return;

        if (_stagedVersion == latest)
        {
            ScheduleWindowApply(window);
            return;
        }
        if (_stagingInProgress) return;
        _stagingInProgress = true;
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            if (result.UpdateAvailable && result.Info is not null)
            {
                await _updateService.DownloadAndStageAsync(result.Info);
                _stagedInfo = result.Info;
                _stagedVersion = latest;
                Log.Info($"Update v{latest} staged via heartbeat.");
                ScheduleWindowApply(window);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Heartbeat-driven update staging failed", ex);
        }
        finally
        {
            _stagingInProgress = false;
        }
    }

    private void ScheduleWindowApply(string window)
    {
        if (_stagedInfo is null) return;
        // A timer for the SAME window is already armed - don't restart the countdown
        // on every subsequent heartbeat, which would push an already-due install out
        // by another full day.
        if (_scheduledWindow == window && _updateApplyTimer?.IsEnabled == true) return;
        _scheduledWindow = window;

        _updateApplyTimer?.Stop();
        if (!TimeSpan.TryParse(window, out var windowTime)) windowTime = new TimeSpan(3, 0, 0);
        var now = DateTime.Now;
        var apply = now.Date + windowTime;
        if (apply <= now) apply = apply.AddDays(1);

        Log.Info($"Staged update installs automatically at {apply:yyyy-MM-dd HH:mm} (a restart before then also applies it).");
        _updateApplyTimer = new System.Windows.Threading.DispatcherTimer { Interval = apply - now };
        _updateApplyTimer.Tick += (_, _) =>
        {
            _updateApplyTimer!.Stop();
            if (_shuttingDown || _stagedInfo is null) return;
            try
            {
                Log.Info("Update window reached - applying and restarting.");
                _updateService.ApplyAndRestart(_stagedInfo);
            }
            catch (Exception ex)
            {
                Log.Error("Update-window apply failed - it will apply on the next restart instead.", ex);
            }
        };
        _updateApplyTimer.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shuttingDown = true;
        _keyboardHook?.Dispose();
        _presentation?.Dispose();
        _cloudSync?.Dispose();
        _slideSync?.Dispose();
        _slideshowWindow?.Close();
        _trayIcon?.Dispose();
        Log.Info("Melraren exited cleanly.");
        base.OnExit(e);
    }
}
