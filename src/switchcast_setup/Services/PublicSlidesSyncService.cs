using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>
/// Keyless Google Slides sync: the user's own deck is link-shared ("Anyone with the
/// link can view") and we download it as a PDF via the public export endpoint — no
/// API key, no signing, no scopes; the file is imported into the content folder like
/// a manual import.
///
/// Change detection is a SHA-256 of the downloaded PDF: if neither poll tick nor
/// the Settings "Check now" button sees a new file, nothing is touched. On a change
/// the deck is re-imported.
/// </summary>
public sealed class PublicSlidesSyncService : ISlideSyncService, IDisposable
{
    /// <summary>
    /// Shared by all instances. A download over two minutes throws, which SyncNowAsync catches and
    /// reports.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private readonly GoogleSyncConfig _config;
    private readonly string _contentFolder;
    private System.Threading.Timer? _pollTimer;
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    public event Action<string>? StatusChanged;
    public event Action<int, int>? Progress;

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melraren", "publiclink_state.json");

    public PublicSlidesSyncService(GoogleSyncConfig config, string contentFolder)
    {
        _config = config;
        _contentFolder = contentFolder;
    }

    /// <summary>
    /// Accepts a plain presentation URL, a URL carrying /u/0/ or ?authuser=1, or a bare id.
    /// A "Publish to the web" /d/e/&lt;token&gt;/pub URL is rejected.
    /// Returns null when there is no parseable, actionable presentation id.
    /// </summary>
    public static string? ParseFileId(string link)
    {
        if (string.IsNullOrWhiteSpace(link)) return null;
        // /d/e/<token> is Google's "Publish to the web" link; refuse it with
        // actionable guidance instead of extracting a bogus id.
        if (link.Contains("/d/e/", StringComparison.OrdinalIgnoreCase)) return null;
        return GoogleSlidesSyncService.ParsePresentationId(link);
    }

    /// <summary>Start the periodic check.</summary>
    public void StartPolling()
    {
        // A PollMinutes of zero or less becomes one minute.
        int minutes = Math.Max(1, _config.PollMinutes);
        _pollTimer?.Dispose();
        // The callback is async void, so an exception escaping it would crash the process. The
        // first tick comes 30 s after start, then every `minutes`.
        _pollTimer = new System.Threading.Timer(async _ =>
        {
            try { await SyncNowAsync(); }
            catch (Exception ex) { Log.Error("Scheduled public-link sync failed", ex); }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(minutes));
    }

    public async Task<SyncResult> SyncNowAsync(bool force = false)
    {
        // A zero timeout means an overlapping tick or button press returns at once instead of
        // queueing behind the running sync.
        if (!await _syncGate.WaitAsync(0))
            return new SyncResult(false, false, "A sync is already running.");

        try
        {
            return await SyncCoreAsync(force);
        }
        catch (Exception ex)
        {
            Log.Error("Public-link sync failed", ex);
            Report("Sync failed: " + ex.Message);
            return new SyncResult(false, false, ex.Message);
        }
        finally
        {
            _syncGate.Release();
        }
    }

    private async Task<SyncResult> SyncCoreAsync(bool force)
    {
        if (!_config.Enabled)
            return new SyncResult(false, false, "Google sync is disabled in Settings.");

        string? fileId = ParseFileId(_config.PublicLink);
        if (fileId == null)
        {
            string why = _config.PublicLink?.Contains("/d/e/", StringComparison.OrdinalIgnoreCase) == true
                ? "That's a \"Publish to the web\" link, which can't be used. In Google Slides use Share → set General access to \"Anyone with the link\" (Viewer) → Copy link."
                : "The link doesn't look like a Google Slides share link.";
            Report(why);
            return new SyncResult(false, false, why);
        }

        Report("Checking Google Slides…");
        string exportUrl = $"https://docs.google.com/presentation/d/{fileId}/export/pdf";

        using var response = await Http.GetAsync(exportUrl);
        string? mediaType = response.Content.Headers.ContentType?.MediaType;
        // An HTML body is treated as a sign-in page. A missing content type falls through to the
        // byte check below.
        if (!response.IsSuccessStatusCode || (mediaType != null && mediaType.Contains("html", StringComparison.OrdinalIgnoreCase)))
        {
            string how = "Google won't hand out this deck without sign-in. In Google Slides: "
                       + "Share → General access → \"Anyone with the link\" (Viewer), then try again.";
            Report(how);
            return new SyncResult(false, false, how);
        }

        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
        // A PDF starts with "%PDF"; only the first two bytes and a minimum length are checked
        // here.
        if (bytes.Length < 8 || bytes[0] != '%' || bytes[1] != 'P')
        {
            string how = "The download wasn't a PDF - the deck is probably not link-shared. "
                       + "Share → General access → \"Anyone with the link\" (Viewer).";
            Report(how);
            return new SyncResult(false, false, how);
        }

        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        var state = LoadState();
        // The deck is skipped only when both the id and the hash match. Pointing at another deck
        // imports even identical bytes, and force always imports.
        if (!force && state.FileId == fileId && state.PdfSha256 == hash)
        {
            Report("Up to date.");
            return new SyncResult(true, false, "Deck unchanged - nothing to do.");
        }

        Report("Rendering slides…");
        string tmpPdf = Path.Combine(Path.GetTempPath(), $"switchcast_deck_{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(tmpPdf, bytes);

        try
        {
            int count = await DeckImportService.ImportAsync(
                new[] { tmpPdf }, _contentFolder, _config.RenderHeightPixels,
                Report,
                (done, total) => Progress?.Invoke(done, total));

            // State is saved only after the import succeeds. If the import throws, the next tick
            // retries.
            SaveState(new SyncState { FileId = fileId, PdfSha256 = hash });
            Report($"Synced {count} slides from the shared link.");
            return new SyncResult(true, true, $"Synced {count} slides.");
        }
        finally
        {
            // The temp PDF is removed on success and on failure; a failed delete is ignored.
            try { File.Delete(tmpPdf); } catch { }
        }
    }

    private static SyncState LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(StatePath)) ?? new SyncState();
        }
        catch (Exception ex)
        {
            Log.Error("Failed to read public-link sync state", ex);
        }
        return new SyncState();
    }

    private static void SaveState(SyncState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Error("Failed to save public-link sync state", ex);
        }
    }

    private void Report(string message)
    {
        Log.Info("[LinkSync] " + message);
        // Timer ticks run on the thread pool, so subscribers may be called off the UI thread.
        StatusChanged?.Invoke(message);
    }

    public void Dispose()
    {
        _pollTimer?.Dispose();
        _syncGate.Dispose();
    }

    private sealed class SyncState
    {
        public string FileId { get; set; } = "";
        /// <summary>
        /// An empty default never equals a 64-character hex hash, so a first run always imports.
        /// </summary>
        public string PdfSha256 { get; set; } = "";
    }
}
