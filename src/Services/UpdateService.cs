using System.IO;
using System.Net.Http;
using Velopack;
using Velopack.Sources;

namespace Melraren.Services;

/// <summary>
/// Minimal IFileDownloader for Velopack's update source: routes its file/string downloads through
/// the handler from MelrarenApiClient.CreateHandler.
/// </summary>
public sealed class UpdateDownloader : IFileDownloader
{
    // One shared handler for the whole short-lived updater process - creating a fresh client per
    // call would re-handshake and leak sockets across every Download/DownloadString call.
    private static readonly HttpClient Http = new(MelrarenApiClient.CreateHandler())
    {
        Timeout = Timeout.InfiniteTimeSpan,     // download is bounded by CancelAfter below instead
    };

    public async Task DownloadFile(string url, string targetFile, Action<int>? progress,
        IDictionary<string, string>? headers = null, double timeout = 30,
        CancellationToken cancelToken = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        cts.CancelAfter(TimeSpan.FromMinutes(Math.Max(1, timeout)));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddHeaders(request, headers);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var source = await response.Content.ReadAsStreamAsync(cts.Token);
        await using var target = File.Create(targetFile);

        var buffer = new byte[81920];
        long done = 0;
        int read, lastPercent = -1;
        while ((read = await source.ReadAsync(buffer, cts.Token)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cts.Token);
            done += read;
            if (total > 0)
            {
                var pct = (int)(done * 100 / total);
                if (pct != lastPercent)
                {
                    lastPercent = pct;
                    progress?.Invoke(pct);
                }
            }
        }

        progress?.Invoke(100);
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        var bytes = await DownloadBytes(url, headers, timeout);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(10, timeout)));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddHeaders(request, headers);
        using var response = await Http.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cts.Token);
    }

    private static void AddHeaders(HttpRequestMessage request, IDictionary<string, string>? headers)
    {
        if (headers is null)
        {
            return;
        }

        foreach (var (name, value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }
}

public record UpdateCheckResult(bool UpdateAvailable, string Message, UpdateInfo? Info = null);

/// <summary>
/// Velopack-based updates: packaged installs self-update from an HTTP feed or a folder feed.
/// Disabled when no feed URL is configured.
/// </summary>
public sealed class UpdateService
{
    private readonly string _feedUrl;
    private UpdateManager? _manager;

    public UpdateService(string? feedUrl)
    {
        _feedUrl = feedUrl?.Trim() ?? string.Empty;
    }

    public bool IsConfigured => !string.IsNullOrEmpty(_feedUrl);

    public string CurrentVersion
    {
        get
        {
            try
            {
                var manager = GetManager();
                if (manager is not null && manager.IsInstalled && manager.CurrentVersion is not null)
                {
                    return manager.CurrentVersion.ToString();
                }
            }
            catch
            {
                // Fall through - unpackaged dev runs use the assembly version.
            }

            return typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    private UpdateManager? GetManager()
    {
        if (!IsConfigured)
        {
            return null;
        }

        if (_manager is null)
        {
            IUpdateSource source = _feedUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new SimpleWebSource(new Uri(_feedUrl), new UpdateDownloader())
                : new SimpleFileSource(new DirectoryInfo(_feedUrl));
            _manager = new UpdateManager(source);
        }

        return _manager;
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var manager = GetManager();
            if (manager is null)
            {
                return new UpdateCheckResult(false, "No update feed configured (Settings → Updates).");
            }
            if (!manager.IsInstalled)
            {
                return new UpdateCheckResult(false, "Running unpackaged (dev build) - updates only apply to installed copies.");
            }

            var info = await manager.CheckForUpdatesAsync();
            return info is null
                ? new UpdateCheckResult(false, $"Up to date (v{CurrentVersion}).")
                : new UpdateCheckResult(true, $"Update available: v{info.TargetFullRelease.Version}", info);
        }
        catch (Exception ex)
        {
            Log.Error("Update check failed", ex);
            // Log.Error already captures the full stack trace; keep the visible status text short.
            return new UpdateCheckResult(false, "Update check failed: " + ex.Message);
        }
    }

    /// <summary>Downloads + applies the update, then restarts into it.</summary>
    public async Task DownloadAndApplyAsync(UpdateInfo info, Action<int>? progress = null)
    {
        var manager = GetManager() ?? throw new InvalidOperationException("Updates not configured");
        await manager.DownloadUpdatesAsync(info, progress);
        ApplyAndRestart(info);
    }

    /// <summary>Download only - stages the update so the NEXT launch applies it.</summary>
    public async Task DownloadAndStageAsync(UpdateInfo info, Action<int>? progress = null)
    {
        var manager = GetManager() ?? throw new InvalidOperationException("Updates not configured");
        await manager.DownloadUpdatesAsync(info, progress);
    }

    /// <summary>
    /// Applies an update staged by DownloadAndStageAsync, if any. Never throws - a failed apply
    /// just leaves the app on the current version. Returns true when the apply-and-restart was
    /// started; the caller must NOT start the normal app in that case.
    /// </summary>
    public bool TryApplyPendingUpdate()
    {
        try
        {
            var manager = GetManager();
            if (manager is null || !manager.IsInstalled)
            {
                return false;
            }

            var pending = manager.UpdatePendingRestart;
            if (pending is null)
            {
                return false;
            }

            Log.Info($"Applying staged update v{pending.Version} on startup.");
            manager.WaitExitThenApplyUpdates(pending, silent: true, restart: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Staged-update apply failed - continuing on the current version", ex);
            return false;
        }
    }

    public void ApplyAndRestart(UpdateInfo info)
    {
        var manager = GetManager() ?? throw new InvalidOperationException("Updates not configured");
        manager.WaitExitThenApplyUpdates(info, silent: true, restart: true);
        Environment.Exit(0);
    }
}
