using System.Net.Http;
using System.Text.Json;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>
/// Talks to the cloud control plane. A heartbeat applies the server's cadence, plan, managed
/// settings, update info and labels, and runs remote commands. A periodic refresh pulls content.
/// Failures are logged so that the slideshow keeps running on its cached local content.
/// </summary>
public sealed partial class CloudSyncService : IDisposable
{
    /// <summary>Default heartbeat cadence; the server (heartbeat_seconds) can change it at runtime.</summary>
    private static readonly TimeSpan DefaultHeartbeat = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);
    private AppConfig _config;
    private readonly MelrarenApiClient _api;
    private System.Threading.Timer? _heartbeatTimer;
    private System.Threading.Timer? _contentTimer;
    private readonly SemaphoreSlim _gate = new(1, 1);   // one sync/update action at a time
    private readonly HashSet<string> _handledCommands = [];
    private readonly object _eventLock = new();
    private readonly List<(string Level, string Message)> _pendingEvents = [];
    private readonly object _statusLock = new();
    private TimeSpan _heartbeatEvery = DefaultHeartbeat;
    private bool _gateLogged;
    private bool _seedAttempted;
    private bool _remoteUnpairHandled;
    private int _authStrikes;
    private string? _lastQueuedMessage;

    public event Action<string>? StatusChanged;
    public event Action? RestartSlideshowRequested;
    public event Action? UpdateNowRequested;
    /// <summary>Raised (on a background thread) after the server rejected our stored token - the
    /// local cloud identity has been cleared; the UI must swap back to the pairing gate.</summary>
    public event Action? UnpairedRemotely;
    /// <summary>Raised (on a background thread) after dashboard policy values were applied to
    /// _config and saved - the UI applies them live without an app restart.</summary>
    public event Action? ManagedSettingsChanged;
    /// <summary>Raised with the latest released version and its update window.</summary>
    public event Action<string, string>? UpdateInfoReceived;

    /// <summary>Lifecycle events (FATAL / task exceptions / unpairs) queued for the next
    /// heartbeat; flushed best-effort (never retried).</summary>
    public void QueueEvent(string level, string message)
    {
        lock (_eventLock)
        {
            // Dedupe consecutive identical messages (a render crash loop would otherwise spam)
            // and cap the queue (a crash storm must not grow memory without bound).
            if (message == _lastQueuedMessage) return;
            _lastQueuedMessage = message;
            // The message is remembered before the cap check, so once the queue holds 10, a repeat
            // of a dropped message is still deduped. Only consecutive repeats are dropped: A, B, A
            // queues all three.
            if (_pendingEvents.Count >= 10) return;
            _pendingEvents.Add((level, message));
        }
    }

    private async Task FlushEventsAsync()
    {
        List<(string Level, string Message)> batch;
        lock (_eventLock)
        {
            if (_pendingEvents.Count == 0) return;
            // Copy and clear under the lock so the network push runs outside it; events queued
            // during the push go into the next batch, and a failed batch is lost.
            batch = new(_pendingEvents);
            _pendingEvents.Clear();
        }
        try { await _api.PushEventsAsync(batch.Select(e => new { level = e.Level, message = e.Message })); }
        catch { /* events are a side channel - never block the heartbeat */ }
    }

    /// <summary>Crash path only: reports the fatal to the control plane and uploads the log tail.</summary>
    public async Task ReportFatalAsync(string detail)
    {
        // Separate try blocks, so a failed event push still uploads the log tail.
        try { await _api.PushEventsAsync([new { level = "FATAL", message = detail }]); }
        catch { }
        try { await _api.UploadLogAsync(Log.ReadTail(2000)); }
        catch { }
    }

    // ---- remote log upload (dashboard command) ----

    public async Task UploadLogsNowAsync()
    {
        // Unlike ReportFatalAsync, failures propagate to the caller.
        await _api.UploadLogAsync(Log.ReadTail(2000));
        Log.Info("[Cloud] Log tail uploaded to the dashboard.");
    }

    public CloudSyncService(AppConfig config)
    {
        _config = config;
        // The client keeps the token from this config; UseConfig does not replace it.
        _api = new MelrarenApiClient(config.Cloud.DeviceToken);
    }

    /// <summary>Works on <paramref name="config"/> from now on: the config the app runs with.</summary>
    public void UseConfig(AppConfig config) => _config = config;

    public bool IsActivated => !string.IsNullOrEmpty(_config.Cloud.DeviceToken);

    public void Start()
    {
        if (!IsActivated) return;

        _heartbeatTimer = new System.Threading.Timer(async _ => await SafeHeartbeatAsync(),
            null, TimeSpan.FromSeconds(3), _heartbeatEvery);

        // Periodic content refresh; its cadence follows GoogleSync.PollMinutes (at least 2 minutes).
        _contentTimer = new System.Threading.Timer(async _ => await SafeContentRefreshAsync(),
            null, TimeSpan.FromSeconds(25),
            TimeSpan.FromMinutes(Math.Max(2, _config.GoogleSync.PollMinutes)));
    }

    // Content status for the device-status report.
    private string? _csDeckId, _csRev, _csError, _csState;
    private int? _csProgress;

    private void SetContentStatus(string? deckId, string? rev, string? state,
        int? progress, string? error)
    {
        lock (_statusLock)
        {
            _csDeckId = deckId;
            _csRev = rev;
            _csState = state;
            _csProgress = progress;
            _csError = error;
        }
    }

    private Dictionary<string, object?>? ContentStatusSnapshot()
    {
        lock (_statusLock)
        {
            // No state yet means there is no content status to report.
            if (_csState is null) return null;
            return new()
            {
                ["deck_id"] = _csDeckId,
                ["rev"] = _csRev,
                ["state"] = _csState,
                ["progress"] = _csProgress,
                ["error"] = _csError
            };
        }
    }

    /// <summary>Plan-gated cloud sync: free/practice/trial-before-expiry run it; trial-after-expiry
    /// / canceled do NOT (the device keeps playing its cached content).</summary>
    private bool CloudAllowed()
    {
        var p = _config.Cloud.Plan;
        if (p == "practice" || p == "free") return true;
        // An unparseable or empty TrialEndsAt allows sync. A value without an offset is read as
        // UTC.
        if (p == "trial")
            return !DateTime.TryParse(_config.Cloud.TrialEndsAt, null,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var end)
                || end > DateTime.UtcNow;
        // Empty plan = server didn't say (old server) -> do not gate.
        return p == "";
    }

    /// <summary>True while the last successful server contact lies within the offline grace
    /// period, or when it is unknown.</summary>
    private bool WithinOfflineGrace()
    {
        // The "O" round-trip string written on each successful heartbeat parses back here as UTC.
        if (!DateTime.TryParse(_config.Cloud.LastCloudOkUtc, null,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var last))
            return true;   // never contacted yet - keep playing cached content
        // A last contact 13 days ago is within the grace period; one 15 days ago is not.
        return DateTime.UtcNow - last < OfflineGrace;
    }

    /// <summary>
    /// 401 handling: the first rejection of the device token unpairs this screen - timers stop,
    /// the local cloud identity is cleared and the UI is told to show the pairing gate.
    /// </summary>
    private void HandleRemoteUnpair()
    {
        if (_remoteUnpairHandled) return;   // only the first 401 acts
        _remoteUnpairHandled = true;        // everything below is fire-once
        Log.Warn("Device token rejected (401) - this screen was unpaired from the dashboard. Resetting to the pairing gate.");

        _heartbeatTimer?.Dispose();
        _contentTimer?.Dispose();
        // A new CloudConfig has no DeviceToken, so IsActivated becomes false and a later Start
        // does nothing.
        _config.Cloud = new CloudConfig();  // forget this device's cloud identity
        AppConfigService.Save(_config);
        UnpairedRemotely?.Invoke();         // App relaunches into the pairing window
    }

    /// <summary>
    /// Applies a full /heartbeat response: server-controlled cadence, plan, commands, managed
    /// settings, update info, content status and labels.
    /// </summary>
    private void OnSyncResponse(MelrarenApiClient.SyncDto sync)
    {
        // Server-controlled heartbeat cadence (absent = keep the current one).
        if (sync.HeartbeatSeconds is { } hb)
        {
            // Clamped to 10..600 seconds: 5 becomes 10s and 900 becomes 600s. Change restarts the
            // timer, so the next tick comes one new period from now.
            var next = TimeSpan.FromSeconds(Math.Clamp(hb, 10, 600));
            if (next != _heartbeatEvery)
            {
                _heartbeatEvery = next;
                _heartbeatTimer?.Change(next, next);
                Log.Info($"Heartbeat cadence set to {next.TotalSeconds:0}s by the server.");
            }
        }

        // Plan sync from the server.
        if (sync.Plan is not null)
        {
            // Written before the plan gate below, so this same response's plan decides the gate.
            _config.Cloud.Plan = sync.Plan.Plan;
            _config.Cloud.TrialEndsAt = sync.Plan.TrialEndsAt ?? "";
        }

        // A successful exchange resets the offline-grace clock and persists the plan.
        _config.Cloud.LastCloudOkUtc = DateTime.UtcNow.ToString("O");
        // Saved on every successful heartbeat, even when nothing else changed.
        AppConfigService.Save(_config);

        // 1. Remote commands
        if (sync.Commands.Count > 0)
            _ = ProcessCommandsAsync(sync.Commands);

        // 1b. Dashboard-managed settings; without any, seed them once from the local values
        // (a failed seed retries on a later heartbeat).
        if (sync.Settings is not null) ApplyManagedSettings(sync.Settings);
        else if (!_seedAttempted)
        {
            // Set before the seed starts so heartbeats arriving while it is in flight don't start
            // a second one. Only an exception resets it; a false result stays attempted.
            _seedAttempted = true;
            _ = SeedSettingsAsync();
        }

        // 1c. Hand the latest version and its update window to the app's updater.
        if (!string.IsNullOrEmpty(sync.LatestVersion) && !string.IsNullOrEmpty(sync.UpdateWindow))
            UpdateInfoReceived?.Invoke(sync.LatestVersion, sync.UpdateWindow);

        // The plan gate comes after commands, managed settings and update info on purpose: those
        // still apply on a gated plan, and only content and labels stop.
        if (!CloudAllowed())
        {
            if (!_gateLogged)
            {
                _gateLogged = true;
                Log.Warn($"Plan '{_config.Cloud.Plan}' does not include cloud sync - content/label sync paused. The slideshow keeps playing cached content.");
            }
            return;
        }
        // Cleared so the warning is logged again if the plan becomes gated again later.
        _gateLogged = false;

        // 2. Content: if the control plane's assigned deck changed, reconcile it.
        if (sync.Deck?.SourceType is "google_drive" or "pdf"
            && !CloudDeckSyncService.IsCurrent(sync.Deck, _config.EffectiveContentFolder))
        {
            Log.Info("[Cloud] Assigned deck changed - refreshing content now.");
            _ = SafeContentRefreshAsync();
        }
        else if (sync.Deck?.SourceType is "google_drive" or "pdf" && _csState is null or "idle")
        {
            SetContentStatus(sync.Deck.Id, sync.Deck.Rev, "ready", null, null);
        }
        else if (sync.Deck is null && _csState is not "idle")
        {
            // No deck assigned for this profile (cleared assignment / new profile) - a
            // stale "ready" from the previous deck would read as idle to the operator.
            SetContentStatus(null, null, "idle", null, null);
        }

        // 3. Labels
        try
        {
            // Select is lazy, so each label list is deserialized while ApplyRemote enumerates it;
            // malformed label JSON therefore throws from inside ApplyRemote and lands in the catch
            // below. A null result becomes an empty list.
            var cloudLabels = sync.Labels.Select(l => new KeyValuePair<string, List<string>>(
                l.Fingerprint,
                JsonSerializer.Deserialize<List<string>>(l.Labels) ?? []));
            var store = new SlideLabelStore(_config.EffectiveContentFolder);
            if (store.ApplyRemote(cloudLabels))
                Log.Info("Slide labels updated from the cloud.");
        }
        catch (Exception ex) { Log.Error("Applying cloud labels failed", ex); }
    }

    /// <summary>Applies dashboard-managed values from the heartbeat and persists the ones that
    /// changed.</summary>
    private void ApplyManagedSettings(MelrarenApiClient.ManagedSettingsDto s)
    {
        var changed = false;
        // Applies only when the dashboard sent a value that differs from the local one; null
        // leaves the setting as is. Returns true only on a real change, so an unchanged heartbeat
        // neither saves nor raises ManagedSettingsChanged.
        static bool Apply<T>(T current, T? incoming, Action<T> set) where T : struct
        {
            if (incoming is not { } v || EqualityComparer<T>.Default.Equals(current, v))
                return false;
            set(v);
            return true;
        }
        // |= rather than || so every setting is still applied after an earlier one has changed.
        changed |= Apply(_config.StartSlideshowOnLaunch, s.StartOnLaunch, v => _config.StartSlideshowOnLaunch = v);
        changed |= Apply(_config.MuteAllVideos, s.MuteVideos, v => _config.MuteAllVideos = v);
        // Clamped to 1..3600 before the comparison: 0 becomes 1 and 7200 becomes 3600, and an
        // incoming 7200 against a local 3600 counts as no change.
        changed |= Apply(_config.DefaultSlideDurationSeconds, s.SlideSeconds is { } sec ? Math.Clamp(sec, 1, 3600) : (int?)null, v => _config.DefaultSlideDurationSeconds = v);
        changed |= Apply(_config.CursorLockEnabled, s.CursorLock, v => _config.CursorLockEnabled = v);
        changed |= Apply(_config.WindowCatcherEnabled, s.WindowCatcher, v => _config.WindowCatcherEnabled = v);
        changed |= Apply(_config.AutoUpdate, s.AutoUpdate, v => _config.AutoUpdate = v);

        if (changed)
        {
            AppConfigService.Save(_config);
            Log.Info("[Cloud] Managed settings applied from the dashboard.");
            ManagedSettingsChanged?.Invoke();
        }
    }

    private async Task SeedSettingsAsync()
    {
        try
        {
            if (await _api.SeedSettingsAsync(new
            {
                start_on_launch = _config.StartSlideshowOnLaunch,
                mute_videos = _config.MuteAllVideos,
                slide_seconds = _config.DefaultSlideDurationSeconds,
                cursor_lock = _config.CursorLockEnabled,
                window_catcher = _config.WindowCatcherEnabled,
                auto_update = _config.AutoUpdate
            }))
                Log.Info("[Cloud] Seeded managed settings from this screen's local values.");
        }
        catch (Exception ex)
        {
            _seedAttempted = false;   // failed attempts retry on a later heartbeat
            Log.Info("Settings seed failed (will retry): " + ex.Message);
        }
    }

    /// <summary>Sync Now (button + dashboard remote command): pull the assigned deck's
    /// content now.</summary>
    public Task<bool> SyncNowAsync() => Task.Run(async () =>
    {
        // Returns true whatever the refresh outcome; it runs on the thread pool.
        await SafeContentRefreshAsync();
        return true;
    });

    // ---- remote commands ----

    private async Task ProcessCommandsAsync(List<MelrarenApiClient.CommandDto> commands)
    {
        List<MelrarenApiClient.CommandDto> fresh;
        // HashSet.Add returns false for an id already seen, which also drops duplicates inside one
        // batch. The lock is needed because these calls are fire-and-forget and can overlap.
        lock (_handledCommands) fresh = commands.Where(cmd => _handledCommands.Add(cmd.Id)).ToList();
        if (fresh.Count == 0) return;

        try { await _api.AckCommandsAsync(fresh.Select(cmd => cmd.Id)); }
        catch (Exception ex)
        {
            // Un-dedupe so the control plane's next retry re-delivers and we re-ack.
            lock (_handledCommands) foreach (var cmd in fresh) _handledCommands.Remove(cmd.Id);
            Log.Info("Command ack failed (will retry next heartbeat): " + ex.Message);
            return;   // executing an unacked command risks duplicates
        }

        foreach (var cmd in fresh)
        {
            Log.Info("[Cloud] Remote command received: " + cmd.Type);
            switch (cmd.Type)
            {
                case "sync_now":
                    _ = SyncNowAsync();
                    break;
                case "restart_slideshow":
                    RestartSlideshowRequested?.Invoke();
                    break;
                case "update_now":
                    UpdateNowRequested?.Invoke();
                    break;
                case "upload_logs":
                    // The task is discarded, so this continuation is the only place a failure gets
                    // logged.
                    _ = UploadLogsNowAsync().ContinueWith(t => Log.Error("Log upload failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                    break;
                default:
                    // Never a silent drop.
                    Log.Warn($"Unknown remote command '{cmd.Type}' ignored.");
                    break;
            }
        }
    }

    private static string CurrentVersion() =>
        typeof(CloudSyncService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private void Report(string message)
    {
        Log.Info("[Cloud] " + message);
        StatusChanged?.Invoke(message);
    }

    public void Dispose()
    {
        _heartbeatTimer?.Dispose();
        _contentTimer?.Dispose();
        _gate.Dispose();
    }
}
