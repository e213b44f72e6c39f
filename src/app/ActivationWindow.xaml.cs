/*
 * Activates a device on first run by obtaining a device token in one of two ways: a pairing code
 * that the window polls on until the server reports it claimed, or an email-and-password
 * registration. Both routes meet in CompleteActivation, which writes the token, device id and plan
 * details into the shared AppConfig, saves it and replaces the form with a success panel. Pair
 * state lives in _pendingToken and _pairStarted, so returning to the pair tab resumes polling on
 * the existing code instead of requesting a new one. The caller gets DialogResult true from Start
 * and false from Exit.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Melraren.Models;
using Melraren.Services;

namespace Melraren;

/// <summary>
/// First-run activation, two ways:
///   • Pair — shows a short code that a signed-in user enters in the dashboard. The device polls until claimed.
///   • Sign in — email + password registers this device straight to the practice.
/// Once claimed, the window shows the connected practice and plan; "Start" closes it with a positive result.
/// </summary>
public partial class ActivationWindow : Window
{
    /// <summary>
    /// The same instance passed in by the caller is changed and saved in place, so the caller sees
    /// the new cloud settings after the dialog returns.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Created on the first StartPolling call and reused afterwards, so tab switches only stop and
    /// restart it.
    /// </summary>
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// Stays null until PairBeginAsync succeeds, which makes StartPolling and each tick do nothing
    /// before a code exists.
    /// </summary>
    private string? _pendingToken;
    /// <summary>
    /// Set before the await, so a tab switch during the request does not ask for a second code;
    /// reset on failure so Retry can ask again.
    /// </summary>
    private bool _pairStarted;

    public ActivationWindow(AppConfig config)
    {
        InitializeComponent();
        WindowTheme.ApplyDark(this);
        _config = config;
        // Pairing starts only once the window is loaded and its named elements can be updated.
        Loaded += (_, _) => StartPairFlow();
    }

    // ── Retry a failed pair code ──────────────────────────────────────────────
    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        RetryButton.Visibility = Visibility.Collapsed;
        HideError();
        PairStatusText.Text = "Requesting a code…";
        StartPairFlow();
    }

    // ── Switching tabs ────────────────────────────────────────────────────────
    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        if (PairPanel == null || SignInPanel == null) return; // fires during InitializeComponent, before panels exist
        var pair = PairTab.IsChecked == true;
        PairPanel.Visibility = pair ? Visibility.Visible : Visibility.Collapsed;
        SignInPanel.Visibility = pair ? Visibility.Collapsed : Visibility.Visible;
        HideError();
        if (pair) StartPairFlow(); else StopPolling();
    }

    // ── PAIR: get a code and poll ─────────────────────────────────────────────
    private async void StartPairFlow()
    {
        // A tab switch back to Pair lands here and resumes polling with the code already on
        // screen.
        if (_pairStarted) { StartPolling(); return; } // already have a code, just (re)start polling
        _pairStarted = true;
        try
        {
            var api = new MelrarenApiClient(null);
            var begin = await api.PairBeginAsync();
            _pendingToken = begin.DeviceToken;
            CodeText.Text = string.Join(" ", begin.Code.ToCharArray()); // e.g. "H K 4 F P T"
            PairStatusText.Text = "Waiting for you to enter the code in the dashboard…";
            StartPolling();
        }
        catch (Exception ex)
        {
            // Cleared so the next StartPairFlow call requests a fresh code rather than only
            // restarting the timer.
            _pairStarted = false;
            CodeText.Text = "· · · · · ·";
            PairStatusText.Text = "";
            ShowError($"Couldn't reach melraren.example ({ex.InnerException?.Message ?? ex.Message}). Check the internet connection and try again.");
            RetryButton.Visibility = Visibility.Visible;
            Log.Error("Pair begin failed", ex);
        }
    }

    private void StartPolling()
    {
        if (_pendingToken == null) return;
        _pollTimer ??= CreatePollTimer();
        _pollTimer.Start();
    }

    private DispatcherTimer CreatePollTimer()
    {
        // At 3 seconds per tick, an unclaimed code is checked about 20 times a minute until it is
        // claimed, the tab changes or the window closes.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += async (_, _) =>
        {
            if (_pendingToken == null) return;
            try
            {
                var api = new MelrarenApiClient(_pendingToken);
                var me = await api.GetMeAsync();
                // A claimed response without device details is treated like an unclaimed one, and
                // polling continues.
                if (me.Claimed && me.Device != null)
                {
                    // The timer is stopped before activating so that later ticks do not run
                    // CompleteActivation again.
                    StopPolling();
                    CompleteActivation(_pendingToken, me.Device.Id, me.Device);
                }
                // not claimed yet → keep waiting
            }
            catch (Exception ex)
            {
                Log.Info("Pair poll: " + ex.Message); // transient network blip; keep polling
            }
        };
        return timer;
    }

    private void StopPolling() => _pollTimer?.Stop();

    // ── SIGN IN: email + password ─────────────────────────────────────────────
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The button is disabled while the request runs and is restored only on failure, because
        // success hides the whole sign-in panel.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Connecting…";
        try
        {
            var api = new MelrarenApiClient(null);
            // Only the email is trimmed; the password is sent as typed, and the machine name
            // becomes the device name.
            var reg = await api.RegisterAsync(EmailBox.Text.Trim(), PasswordBox.Password, Environment.MachineName, null, "presenter");
            var authed = new MelrarenApiClient(reg.DeviceToken);
            var me = await authed.GetMeAsync();
            CompleteActivation(reg.DeviceToken, reg.DeviceId, me.Device);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Connect this screen";
        }
    }

    // ── Shared success path (claimed via either method) ──────────────────────
    private void CompleteActivation(string token, string deviceId, MelrarenApiClient.DeviceInfoDto? device)
    {
        _config.Cloud.DeviceToken = token;
        _config.Cloud.DeviceId = deviceId;
        // When device is null, every field falls back to an empty string, so none of these
        // settings is stored as null.
        _config.Cloud.PracticeName = device?.Practice ?? "";
        _config.Cloud.Plan = device?.Plan ?? "";
        _config.Cloud.TrialEndsAt = device?.TrialEndsAt ?? "";
        // The "O" round-trip format keeps the UTC timestamp parseable without losing precision.
        _config.Cloud.LastCloudOkUtc = DateTime.UtcNow.ToString("O");
        // Only a "kiosk" role, in any letter case, switches the app to Standalone; other roles
        // leave the configured role unchanged.
        if (string.Equals(device?.Role, "kiosk", StringComparison.OrdinalIgnoreCase)) _config.Role = AppRole.Standalone;
        AppConfigService.Save(_config);
        Log.Info($"Device activated with practice '{_config.Cloud.PracticeName}' (plan: {_config.Cloud.Plan}).");

        TabsHost.Visibility = Visibility.Collapsed;
        PairPanel.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Collapsed;
        FooterPanel.Visibility = Visibility.Collapsed;
        HideError();

        var orgText = string.IsNullOrWhiteSpace(_config.Cloud.PracticeName) ? "your practice" : _config.Cloud.PracticeName;
        SuccessTitle.Text = $"Connected to {orgText}";
        // Plan "trial" adds " · Pro trial active", an unknown plan such as "team" adds " · team
        // plan", and an empty plan adds nothing.
        SuccessSub.Text = $"This screen ({device?.Name ?? Environment.MachineName}) is now paired"
            + (_config.Cloud.Plan == "trial" ? " · Pro trial active"
               : _config.Cloud.Plan == "practice" ? " · Pro plan"
               : _config.Cloud.Plan == "free" ? " · Free plan"
               : string.IsNullOrEmpty(_config.Cloud.Plan) ? "" : $" · {_config.Cloud.Plan} plan");
        SuccessPanel.Visibility = Visibility.Visible;
        // Make sure this window ends up in front.
        Activate();
        // Setting Topmost on and then straight off brings the window above others without keeping
        // it pinned there.
        Topmost = true; Topmost = false;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        // Shell execute opens the link in the default browser; a failure is only logged and the
        // window stays as it is.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://app.melraren.example/signup", UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Opening the dashboard link failed", ex); }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message) { ErrorText.Text = message; ErrorBar.Visibility = Visibility.Visible; }
    private void HideError() => ErrorBar.Visibility = Visibility.Collapsed;

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer keeps pending ticks from polling or updating a closed window.
        StopPolling();
        base.OnClosed(e);
    }
}
