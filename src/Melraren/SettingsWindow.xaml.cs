/*
 * Code-behind for the settings dialog. The constructor copies the passed-in AppConfig and the live
 * startup registration into the controls. It then wires change handlers, so the initial fill does
 * not count as an edit. Save_Click validates the controls through ApplyToConfig, writes them into
 * that same config object, applies any startup-mode change, persists it, and raises Saved. Other
 * handlers work only inside the dialog: the account and plan display, a hidden Diagnostics tab
 * with a polling log viewer, update check and install, a two-click unpair that relaunches the app,
 * and hotkey capture boxes that toggle a global hotkey-suppression flag while focused.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melraren.Models;
using Melraren.Services;

namespace Melraren;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's config object. ApplyToConfig and Unpair_Click change it in place, and Saved
    /// hands this same instance back.
    /// </summary>
    private readonly AppConfig _config;
    private readonly UpdateService _updateService;

    /// <summary>
    /// Raised only after validation passes and the config has been written by
    /// AppConfigService.Save; the argument is the mutated _config.
    /// </summary>
    public event Action<AppConfig>? Saved;

    public SettingsWindow(AppConfig config, UpdateService updateService)
    {
        InitializeComponent();
        WindowTheme.ApplyDark(this);
        _config = config;
        _updateService = updateService;
        // Controls are filled before WireDirtyTracking attaches handlers, so this initial
        // population never calls MarkDirty.
        LoadFromConfig();
        WireDirtyTracking();
    }

    private void LoadFromConfig()
    {
        // Any role other than Standalone shows as index 1, which ApplyToConfig maps back to
        // Presenter. A role outside these two therefore becomes Presenter on the next save.
        RoleCombo.SelectedIndex = _config.Role != AppRole.Standalone ? 1 : 0;
        StartSlideshowCheck.IsChecked = _config.StartSlideshowOnLaunch;
        // The startup checkboxes reflect the actual registration reported by StartupService, not a
        // config field. Save_Click compares against this same source.
        var startupMode = StartupService.CurrentMode();
        RunAtStartupCheck.IsChecked = startupMode != StartupMode.None;
        ElevatedStartupCheck.IsChecked = startupMode == StartupMode.Elevated;
        ContentFolderBox.Text = _config.ContentFolder;
        DurationBox.Text = _config.DefaultSlideDurationSeconds.ToString();
        // Any value other than Primary shows as index 1, which saves back as Secondary.
        MonitorCombo.SelectedIndex = _config.SlideshowMonitor == SlideshowMonitor.Primary ? 0 : 1;
        MuteVideosCheck.IsChecked = _config.MuteAllVideos;

        // Recorded as pixels (2160/1440/1080) but surfaced as the familiar resolution tier,
        // so any other value still lands on a sensible option.
        RenderHeightCombo.SelectedIndex = _config.GoogleSync.RenderHeightPixels switch
        {
            <= 1080 => 0,
            <= 1440 => 1,
            _ => 2,
        };

        // These two flags are read here and written back unchanged by ApplyToConfig unless the
        // user toggles them.
        CursorLockCheck.IsChecked = _config.CursorLockEnabled;
        WindowCatcherCheck.IsChecked = _config.WindowCatcherEnabled;

        // Cloud-managed configs come from the server, so the managed settings are locked here.
        if (!string.IsNullOrEmpty(_config.Cloud.DeviceToken))
        {
            // Disabled controls still hold their loaded values, and ApplyToConfig writes those
            // values back, so locking keeps the managed settings unchanged on save.
            ManagedBannerGeneral.Visibility = Visibility.Visible;
            foreach (var control in new Control[]
                     { StartSlideshowCheck, MuteVideosCheck, DurationBox, CursorLockCheck, WindowCatcherCheck, AutoUpdateCheck })
                control.IsEnabled = false;
        }

        // Hotkey text is loaded verbatim; it is only parsed and checked for duplicates when Save
        // runs ApplyToConfig.
        MirrorHotkeyBox.Text = _config.Hotkeys.MirrorMode;
        PresentHotkeyBox.Text = _config.Hotkeys.PresentMode;
        JumpHotkeyBox.Text = _config.Hotkeys.JumpPanel;
        EmergencyHotkeyBox.Text = _config.Hotkeys.EmergencyStop;

        AutoUpdateCheck.IsChecked = _config.AutoUpdate;
        VersionText.Text = $"Current version: {_updateService.CurrentVersion}";

        // Account / practice identity, shown from the locally-cached status - opening Settings
        // makes no network call.
        string practice = string.IsNullOrWhiteSpace(_config.Cloud.PracticeName) ? "Not connected" : _config.Cloud.PracticeName;
        // Takes the first letter or digit of the name. For example, a name starting with a space
        // and "4" yields '4', and "Not connected" yields 'N'. If there is none, FirstOrDefault
        // returns default(char) and the fallback letter is used.
        char initial = practice.FirstOrDefault(char.IsLetterOrDigit);
        string initialText = char.ToUpperInvariant(initial == default ? 'K' : initial).ToString();
        PracticeText.Text = practice;
        PracticeInitial.Text = initialText;
        ChipPractice.Text = practice;
        ChipInitial.Text = initialText;

        // A null or unrecognised plan string falls to the discard arm, so an unpaired device shows
        // the offline texts.
        var (plan, chipPlan, desc) = _config.Cloud.Plan switch
        {
            "trial" => ("Trial", "Pro trial", "All features unlocked"),
            "practice" => ("Pro", "Pro plan", "All features included"),
            "free" => ("Free", "Free plan", "1 lobby screen, PDF decks"),
            _ => ("Offline", "Not paired", "Pair from the dashboard to sync content"),
        };
        PlanPillText.Text = plan;
        ChipPlan.Text = chipPlan;
        PlanText.Text = desc;
        (string background, string foreground) = _config.Cloud.Plan switch
        {
            "practice" => ("#1E3A2A", "#2EC4A5"),
            "trial" => ("#4A3812", "#E8C877"),
            _ => ("#20242F", "#9BA0AB"),
        };
        // ConvertFromString returns object, hence the cast to Color before building the brush.
        // Only "practice" and "trial" get their own pill colours; every other plan uses the last
        // pair.
        PlanPill.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(background));
        PlanPillText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foreground));
    }

    /// <summary>
    /// Clicking the account chip in the header jumps straight to the Account tab.
    /// </summary>
    private void AccountChip_Click(object sender, MouseButtonEventArgs e) => AccountTab.IsSelected = true;

    /// <summary>Reveals the (normally hidden) Diagnostics tab and selects it. Never persisted:
    /// the tab is hidden again the next time the dialog opens.</summary>
    private void ShowDiagnostics()
    {
        DiagTab.Visibility = Visibility.Visible;
        DiagTab.IsSelected = true;
    }

    /// <summary>
    /// Button route to the same reveal used by the Ctrl+Shift+D chord.
    /// </summary>
    private void ViewDiagnostics_Click(object sender, RoutedEventArgs e) => ShowDiagnostics();

    /// <summary>
    /// This runs as a tunnelling event at window level, so it sees the key before the focused
    /// hotkey box does. Modifiers must equal exactly Ctrl+Shift; Ctrl+Shift+Alt+D does not match.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Shift+D reveals Diagnostics for support sessions. Declines while a read-only
        // box (a hotkey capture box) has focus, so the chord can be recorded as a binding.
        if (e.Key == Key.D && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
            && Keyboard.FocusedElement is not TextBox { IsReadOnly: true })
        {
            // Marking the event handled stops the D from reaching the focused control.
            ShowDiagnostics();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Any settings control being toggled re-arms Save - after a successful save, Save greys out
    /// again until something changes.
    /// </summary>
    private void WireDirtyTracking()
    {
        // Any TextChanged arms Save, including changes made in code by ResetHotkeys and by
        // HotkeyBox_PreviewKeyDown.
        foreach (var textBox in new[] { ContentFolderBox, DurationBox, MirrorHotkeyBox,
                     PresentHotkeyBox, JumpHotkeyBox, EmergencyHotkeyBox })
            textBox.TextChanged += (_, _) => MarkDirty();
        foreach (var check in new[] { StartSlideshowCheck, RunAtStartupCheck, ElevatedStartupCheck,
                     MuteVideosCheck, AutoUpdateCheck, CursorLockCheck, WindowCatcherCheck })
        {
            // Both directions are hooked because a checkbox fires Checked or Unchecked, never a
            // single "changed" event.
            check.Checked += (_, _) => MarkDirty();
            check.Unchecked += (_, _) => MarkDirty();
        }
        foreach (var combo in new[] { RoleCombo, MonitorCombo, RenderHeightCombo })
            combo.SelectionChanged += (_, _) => MarkDirty();
    }

    private void MarkDirty()
    {
        // Undoes everything Save_Click sets after a successful save.
        SaveButton.IsEnabled = true;
        SaveButton.Content = "Save";
        // ClearValue drops the local green brush set on save, so the button falls back to its
        // styled background instead of a hard-coded one.
        SaveButton.ClearValue(Control.BackgroundProperty);
        CancelButton.Content = "Cancel";
    }

    /// <summary>Shows an inline notice bar instead of a modal dialog; it hides itself after seven seconds.</summary>
    private void ShowNotice(string message, bool warning = false)
    {
        // Warning notices use one colour pair and normal notices another; both are set on every
        // call so a previous warning's colours never linger.
        NoticeText.Text = message;
        NoticeBar.Background = new System.Windows.Media.SolidColorBrush(warning
            ? System.Windows.Media.Color.FromRgb(74, 56, 18)
            : System.Windows.Media.Color.FromRgb(30, 58, 42));
        NoticeText.Foreground = new System.Windows.Media.SolidColorBrush(warning
            ? System.Windows.Media.Color.FromRgb(232, 200, 119)
            : System.Windows.Media.Color.FromRgb(159, 224, 181));
        NoticeBar.Visibility = Visibility.Visible;

        // The timer is created once and reused. Stop followed by Start restarts the seven-second
        // interval, so a second notice shown after five seconds still stays for a full seven.
        _noticeTimer ??= CreateNoticeTimer();
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private DispatcherTimer CreateNoticeTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // Stopping inside Tick makes the timer one-shot; without it the bar would be collapsed
        // again every seven seconds.
        timer.Tick += (_, _) => { timer.Stop(); NoticeBar.Visibility = Visibility.Collapsed; };
        return timer;
    }

    private DispatcherTimer? _noticeTimer;

    private void RoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still being loaded, before RoleHint exists.
        if (RoleHint is null) return; // may fire during InitializeComponent
        RoleHint.Text = RoleCombo.SelectedIndex == 0
            ? "Hotkeys, cursor lock and window management run in this mode. The slideshow plays between visits."
            : "No hotkeys - the slideshow starts fullscreen on launch and restarts itself if anything closes it.";
    }

    /// <summary>
    /// Validates and applies every editable field to the in-memory config. Returns false with
    /// a user-facing reason (shown as the settings notice) when something is invalid.
    /// </summary>
    private bool ApplyToConfig(out string error)
    {
        // Callers only read error when the method returns false, but an out parameter must be
        // assigned on every path.
        error = string.Empty;

        // Surrounding spaces are trimmed. Text such as "abc", "0" or "3601" fails, while " 5 "
        // passes as 5.
        if (!int.TryParse(DurationBox.Text.Trim(), out var seconds) || seconds < 1 || seconds > 3600)
        {
            error = "Seconds per slide must be a number between 1 and 3600.";
            return false;
        }

        // Names are the user-facing labels used in the error messages; the combos are the trimmed
        // box texts that are validated and later saved.
        var bindings = new[]
        {
            (Name: "Mirror", Combo: MirrorHotkeyBox.Text.Trim()),
            (Name: "Present", Combo: PresentHotkeyBox.Text.Trim()),
            (Name: "Jump-to-slide", Combo: JumpHotkeyBox.Text.Trim()),
            (Name: "Emergency stop", Combo: EmergencyHotkeyBox.Text.Trim()),
        };
        foreach (var binding in bindings)
        {
            // Validation stops at the first unparsable binding, so only one hotkey error is
            // reported at a time.
            if (!HotkeyBinding.TryParse(binding.Combo, out _))
            {
                error = $"The {binding.Name} hotkey isn't valid - click its box and press a combination including Ctrl, Shift or Alt.";
                return false;
            }
        }

        // Duplicates are detected on the lower-cased text, so "Ctrl+M" and "ctrl+m" count as the
        // same binding. If the four strings collapse to fewer than four distinct ones, saving is
        // refused.
        if (bindings.Select(b => b.Combo.ToLowerInvariant()).Distinct().Count() != bindings.Length)
        {
            error = "Two hotkeys have the same key combination - they must all be different.";
            return false;
        }

        // Nothing is written to _config until every check above has passed, so a rejected save
        // leaves the config untouched.
        _config.Role = RoleCombo.SelectedIndex == 0 ? AppRole.Standalone : AppRole.Presenter;
        _config.StartSlideshowOnLaunch = StartSlideshowCheck.IsChecked == true;
        _config.ContentFolder = ContentFolderBox.Text.Trim();
        _config.DefaultSlideDurationSeconds = seconds;
        _config.SlideshowMonitor = MonitorCombo.SelectedIndex == 0 ? SlideshowMonitor.Primary : SlideshowMonitor.Secondary;
        _config.MuteAllVideos = MuteVideosCheck.IsChecked == true;
        // Maps the tier index back to pixels. A loaded value such as 1200 showed as index 1, so it
        // is saved as 1440.
        _config.GoogleSync.RenderHeightPixels = RenderHeightCombo.SelectedIndex switch
        { 0 => 1080, 1 => 1440, _ => 2160 };
        _config.CursorLockEnabled = CursorLockCheck.IsChecked == true;
        _config.WindowCatcherEnabled = WindowCatcherCheck.IsChecked == true;
        _config.Hotkeys.MirrorMode = MirrorHotkeyBox.Text.Trim();
        _config.Hotkeys.PresentMode = PresentHotkeyBox.Text.Trim();
        _config.Hotkeys.JumpPanel = JumpHotkeyBox.Text.Trim();
        _config.Hotkeys.EmergencyStop = EmergencyHotkeyBox.Text.Trim();
        // The run-at-startup choice is not written here; Save_Click handles it separately because
        // it has a system side effect that can fail.
        _config.AutoUpdate = AutoUpdateCheck.IsChecked == true;
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyToConfig(out var error))
        {
            ShowNotice(error, warning: true);
            return;
        }

        // If the user changed the run-at-startup choice, apply it now.
        // ApplyToConfig already updated _config so AppConfigService.Save will persist the new
        // flags; this block handles the side-effect.
        string? startupNotice = null;
        var wantsStartup = RunAtStartupCheck.IsChecked == true;
        // The elevated checkbox only matters when run-at-startup is checked. Unchecked
        // run-at-startup gives None whatever the elevated box says.
        var wantsMode = !wantsStartup ? StartupMode.None
                      : ElevatedStartupCheck.IsChecked == true ? StartupMode.Elevated
                      : StartupMode.Standard;
        var currentMode = StartupService.CurrentMode();
        // StartupService.Apply is only called when the desired mode differs from the live one, so
        // an unchanged choice triggers no registration work.
        if (wantsMode != currentMode)
        {
            if (StartupService.Apply(wantsMode))
                startupNotice = wantsMode switch
                {
                    StartupMode.Elevated => "Melraren now starts elevated at Windows logon.",
                    StartupMode.Standard => "Melraren starts automatically at Windows logon.",
                    _ => "Melraren no longer starts at Windows logon.",
                };
            else
            {
                ShowNotice("Startup registration was not changed (admin prompt declined or failed - see the diagnostics log). Other settings were saved.", warning: true);
                // Rolls the checkboxes back to the real registration. These changes fire
                // MarkDirty, but the Save-button reset further down runs afterwards, so Save still
                // ends up greyed.
                RunAtStartupCheck.IsChecked = currentMode != StartupMode.None;
                ElevatedStartupCheck.IsChecked = currentMode == StartupMode.Elevated;
            }
        }
        // Computed after the possible rollback, so the saved opt-out flag matches the registration
        // that actually exists.
        _config.StartupOptOut = RunAtStartupCheck.IsChecked != true;

        AppConfigService.Save(_config);
        Saved?.Invoke(_config);

        SaveButton.Content = "Saved  \u2713";
        SaveButton.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x2E, 0x8B, 0x57)); // sea green - confirms the action
        // Must come after the checkbox rollback above, which would otherwise leave Save re-armed.
        SaveButton.IsEnabled = false; // re-armed by MarkDirty() the next time any control changes
        CancelButton.Content = "Close";
        // Only the success text is shown here; a failure notice was already shown inside the block
        // above.
        if (startupNotice is not null) ShowNotice(startupNotice);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenContentFolder_Click(object sender, RoutedEventArgs e)
    {
        // An empty box falls back to the content folder of a default AppConfig. CreateDirectory
        // does nothing if the folder exists and makes sure Explorer is given a real folder.
        var path = string.IsNullOrWhiteSpace(ContentFolderBox.Text)
            ? new AppConfig().EffectiveContentFolder
            : ContentFolderBox.Text;
        try
        {
            Directory.CreateDirectory(path);
            Process.Start("explorer.exe", path);
        }
        catch (Exception ex)
        {
            Log.Error("Failed to open content folder", ex);
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the check runs, which prevents overlapping checks. Any
        // previously found update is cleared so it cannot be installed from stale results.
        CheckUpdatesButton.IsEnabled = false;
        CheckUpdatesButton.Content = "Checking…";
        UpdateActionsPanel.Visibility = Visibility.Collapsed;
        _pendingUpdate = null;
        UpdateStatusText.Text = "Contacting the update feed…";
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            UpdateStatusText.Text = result.Message;
            // An update is offered only when the result both reports one and carries its info; the
            // status message is shown either way.
            if (result.UpdateAvailable && result.Info is not null)
            {
                _pendingUpdate = result.Info;
                UpdateActionsPanel.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = $"Update check failed: {ex.Message}";
            Log.Error("Update check from settings failed", ex);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the button is never left disabled.
            CheckUpdatesButton.IsEnabled = true;
            CheckUpdatesButton.Content = "Check now";
        }
    }

    private Velopack.UpdateInfo? _pendingUpdate;

    /// <summary>
    /// Returns a progress callback that queues each UI change on the window's dispatcher, so it can
    /// be called from any thread.
    /// </summary>
    private Action<int> DownloadProgress() => percent => Dispatcher.BeginInvoke(() =>
    {
        UpdateProgressBar.Visibility = Visibility.Visible;
        UpdateProgressBar.Value = percent;
        UpdateStatusText.Text = $"Downloading update… {percent}%";
    });

    private async void InstallUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click with no checked update.
        if (_pendingUpdate is null) return;
        UpdateActionsPanel.IsEnabled = false;
        try
        {
            // Nothing is re-enabled after success; the panel stays disabled while the update is
            // applied.
            await _updateService.DownloadAndApplyAsync(_pendingUpdate, DownloadProgress());
        }
        catch (Exception ex)
        {
            // On failure the panel is re-enabled and the progress bar hidden, so the user can
            // retry either action.
            UpdateStatusText.Text = $"Update failed: {ex.Message}";
            Log.Error("Install-now update failed", ex);
            UpdateActionsPanel.IsEnabled = true;
            UpdateProgressBar.Visibility = Visibility.Collapsed;
        }
    }

    private async void InstallUpdateLater_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate is null) return;
        UpdateActionsPanel.IsEnabled = false;
        try
        {
            await _updateService.DownloadAndStageAsync(_pendingUpdate, DownloadProgress());
            // Reports the staged version taken from the update's target release.
            UpdateStatusText.Text = $"v{_pendingUpdate.TargetFullRelease.Version} downloaded - it installs the next time Melraren restarts.";
            UpdateActionsPanel.Visibility = Visibility.Collapsed;
            UpdateProgressBar.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = $"Update failed: {ex.Message}";
            Log.Error("Stage-update failed", ex);
        }
        finally
        {
            // Re-enabled in all cases. On success the panel is already collapsed, so this only
            // matters for a retry after failure.
            UpdateActionsPanel.IsEnabled = true;
        }
    }

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is required for a URL, because on .NET (Core) its default is false
            // and a URL is not an executable.
            Process.Start(new ProcessStartInfo("https://app.dashboard.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Opening the dashboard failed", ex);
        }
    }

    /// <summary>
    /// The device unpairs ITSELF: the cloud call is authenticated by this device's own token,
    /// so no admin secret is needed. Local sign-out: drop the cloud settings in the config,
    /// optionally wipe synced content, then relaunch cleanly.
    /// Confirmation lives on the button itself - an inline armed state, never a modal.
    /// </summary>
    private bool _unpairArmed;

    private async void Unpair_Click(object sender, RoutedEventArgs e)
    {
        if (!_unpairArmed)
        {
            _unpairArmed = true;
            UnpairButton.Content = "Click again to confirm unpair";
            WipeOnUnpairCheck.Visibility = Visibility.Visible;
            ShowNotice("Unpairing disconnects this screen from your practice and restarts Melraren.", warning: true);
            return;
        }

        // The wipe choice is read only at confirmation time, after the checkbox has been shown.
        var wipe = WipeOnUnpairCheck.IsChecked == true;
        Log.Info($"Unpairing this screen by user request (wipe local data: {wipe}).");
        // Disabled so repeated clicks cannot start a second unpair while the cloud call is
        // awaited.
        UnpairButton.IsEnabled = false;

        // Best-effort cloud call - the device tells the backend it's leaving. A failure
        // (e.g. a revoked or expired token) must never block the local sign-out.
        try
        {
            // Any exception here, including one from constructing the client, is caught and
            // logged, and local unpairing continues.
            await new MelrarenApiClient(_config.Cloud.DeviceToken!).UnpairSelfAsync();
        }
        catch (Exception ex)
        {
            Log.Info($"Cloud-side unpair failed (continuing local unpair): {ex.Message}");
        }

        if (wipe)
        {
            // The state files are expected next to the log folder, under its parent directory.
            var root = Path.GetDirectoryName(Log.LogDir)!;
            foreach (var path in new[] { _config.EffectiveContentFolder,
                                          Path.Combine(root, "clouddeck_state.json"),
                                          Path.Combine(root, "publiclink_state.json") })
            {
                try
                {
                    // Each path is tried as a directory first, then as a file. A failure is logged
                    // per path so the remaining paths are still attempted.
                    if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception ex) { Log.Error($"Wipe of '{path}' failed", ex); }
            }

            // Fresh config with defaults.
            AppConfigService.Save(new AppConfig());
        }
        else
        {
            // Without a wipe only the cloud section is reset; the other settings in _config are
            // saved as they are.
            _config.Cloud = new CloudConfig();
            AppConfigService.Save(_config);
        }

        // Relaunch so the restarted app reads the config just saved.
        RelaunchService.RelaunchAndShutdown();
    }

    private DispatcherTimer? _logRefreshTimer;

    private void ToggleLog_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the log view; hiding it also stops the refresh timer so the log file
        // is not read in the background.
        if (LogBox.Visibility == Visibility.Visible)
        {
            LogBox.Visibility = Visibility.Collapsed;
            ToggleLogButton.Content = "Show log";
            _logRefreshTimer?.Stop();
            return;
        }

        LogBox.Visibility = Visibility.Visible;
        ToggleLogButton.Content = "Hide log";
        // The log is filled immediately rather than waiting for the first two-second tick.
        RefreshLog();

        // Created once and restarted on each show; it polls every two seconds.
        _logRefreshTimer ??= CreateLogTimer();
        _logRefreshTimer.Start();
    }

    private DispatcherTimer CreateLogTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => RefreshLog();
        return timer;
    }

    private void RefreshLog()
    {
        // Reads the last 400 entries from Log.ReadTail.
        var log = Log.ReadTail(400);
        // Skipping identical text avoids resetting the box and forcing a scroll on every tick when
        // the log has not grown.
        if (log == LogBox.Text) return;
        LogBox.Text = log;
        LogBox.ScrollToEnd();
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(Log.LogDir);
            Process.Start("explorer.exe", Log.LogDir);
        }
        catch (Exception ex)
        {
            Log.Error("Failed to open log folder", ex);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the log poller so it does not keep ticking against a closed window.
        _logRefreshTimer?.Stop();
        // An open window must never leave the hotkeys dead for the rest of the session
        // (focus leaving the boxes without a key event would otherwise keep suppression on).
        KeyboardHookService.SuppressHotkeys = false;
        base.OnClosed(e);
    }

    /// <summary>
    /// Hotkey capture box: a modifier plus a key becomes the binding. Global suppression keeps the
    /// app's own functions from firing while a box holds focus (pressing a bound combination to
    /// record it would otherwise trigger that function mid-capture).
    /// </summary>
    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every key is consumed, so nothing reaches the box as ordinary input while capturing.
        e.Handled = true;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. For Alt+F, Key
        // is System and SystemKey is F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return; // wait until a real key accompanies the modifiers

        // Modifier-less keys aren't bindings: a binding needs at least one of Ctrl, Shift or Alt.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // The Windows key alone does not count as a modifier here.
        if (!ctrl && !shift && !alt) return;

        (sender as TextBox)!.Text = HotkeyBinding.Format(ctrl, shift, alt, key);
    }

    /// <summary>
    /// The flag is static and global, so it silences hotkeys for the whole app while a capture box
    /// has focus. OnClosed also clears it.
    /// </summary>
    private void HotkeyBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        => KeyboardHookService.SuppressHotkeys = true;

    private void HotkeyBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        => KeyboardHookService.SuppressHotkeys = false;

    private void ResetHotkeys_Click(object sender, RoutedEventArgs e)
    {
        // A new HotkeySettings supplies the default bindings. Setting the boxes marks the form
        // dirty, but nothing is stored until Save.
        var defaults = new HotkeySettings();
        MirrorHotkeyBox.Text = defaults.MirrorMode;
        PresentHotkeyBox.Text = defaults.PresentMode;
        JumpHotkeyBox.Text = defaults.JumpPanel;
        EmergencyHotkeyBox.Text = defaults.EmergencyStop;
    }
}
