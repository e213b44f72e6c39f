using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Slides.v1;
using Google.Apis.Slides.v1.Data;
using Google.Apis.Util.Store;
using Melraren.Models;

namespace Melraren.Services;

public sealed class GoogleSlidesSyncService : ISlideSyncService, IDisposable
{
    private static string StateDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melraren");

    private static string StatePath => Path.Combine(StateDir, "sync_state.json");
    private static string TokenDir => Path.Combine(StateDir, "GoogleToken");

    /// <summary>True once we have a stored refresh token (user already granted access).</summary>
    public static bool IsConnected => Directory.Exists(TokenDir) && Directory.EnumerateFiles(TokenDir).Any();

    public static void Disconnect()
    {
        // Removing the cached token makes IsConnected false and the next authorization asks for
        // browser consent again.
        try { if (Directory.Exists(TokenDir)) Directory.Delete(TokenDir, recursive: true); }
        catch (Exception ex) { Log.Error("Failed to delete Google token", ex); }
    }

    private readonly GoogleSyncConfig _config;
    private readonly string _contentFolder;
    private readonly SemaphoreSlim _syncGate = new(1, 1);   // one sync at a time
    private Timer? _pollTimer;

    public event Action<string>? StatusChanged;

    public GoogleSlidesSyncService(GoogleSyncConfig config, string contentFolder)
    {
        _config = config;
        _contentFolder = contentFolder;
    }

    public void StartPolling()
    {
        // Values below 1 become one minute. The first tick fires 30 seconds after start.
        int minutes = Math.Max(1, _config.PollMinutes);
        // Calling StartPolling again replaces the timer rather than adding a second one.
        _pollTimer?.Dispose();
        _pollTimer = new Timer(async _ =>
        {
            // The async lambda is run as a void callback, so an escaping exception could not be
            // observed by the timer.
            try { await SyncNowAsync(); }
            catch (Exception ex) { Log.Error("Scheduled sync failed", ex); }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(minutes));
    }

    public static string? ParsePresentationId(string urlOrId)
    {
        if (string.IsNullOrWhiteSpace(urlOrId)) return null;
        urlOrId = urlOrId.Trim();
        // Takes the ID after "/presentation/d/", e.g. ".../presentation/d/abc_123-X/edit" gives
        // "abc_123-X". A bare value needs at least 10 ID characters.
        var m = Regex.Match(urlOrId, @"/presentation/d/([a-zA-Z0-9_-]+)");
        if (m.Success) return m.Groups[1].Value;
        // Bare ID (no slashes)
        if (Regex.IsMatch(urlOrId, @"^[a-zA-Z0-9_-]{10,}$")) return urlOrId;
        return null;
    }

    public async Task<SyncResult> SyncNowAsync(bool force = false)
    {
        // Zero timeout: a timer tick or a manual sync that arrives while another sync runs returns
        // at once instead of queueing behind it.
        if (!await _syncGate.WaitAsync(0))
            return new SyncResult(false, false, "A sync is already running.");
        try
        {
            return await SyncCoreAsync(force);
        }
        catch (Exception ex)
        {
            Log.Error("Google Slides sync failed", ex);
            Report("Sync failed: " + ex.Message);
            return new SyncResult(false, false, ex.Message);
        }
        finally
        {
            // Reached only when the gate was acquired; the early return happens before the try.
            _syncGate.Release();
        }
    }

    private async Task<SyncResult> SyncCoreAsync(bool force)
    {
        if (!_config.Enabled)
            return new SyncResult(false, false, "Google sync is disabled in Settings.");

        var presentationId = ParsePresentationId(_config.PresentationUrlOrId);
        if (presentationId == null)
            return new SyncResult(false, false, "Presentation URL or ID is missing/invalid.");
        if (!File.Exists(_config.CredentialsPath))
            return new SyncResult(false, false, "Google credentials file not found - set it in Settings.");

        Report("Connecting to Google…");
        var credential = await AuthorizeAsync();

        var drive = new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "Melraren",
        });
        var slides = new SlidesService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "Melraren",
        });

        // 1. Check if the deck changed
        var getReq = drive.Files.Get(presentationId);
        getReq.Fields = "name,modifiedTime";
        var meta = await getReq.ExecuteAsync();
        // Prefers the raw string so the comparison with the saved state is textual and stays
        // stable across runs.
        var modifiedTime = meta.ModifiedTimeRaw ?? meta.ModifiedTimeDateTimeOffset?.ToString("O") ?? "";

        var state = LoadState();
        // Skips only when both the presentation ID and the modified time match the last saved
        // state. Pointing the config at another deck, or passing force, always re-downloads.
        if (!force && state.PresentationId == presentationId && state.ModifiedTime == modifiedTime)
        {
            Report($"Up to date ({meta.Name}).");
            return new SyncResult(true, false, "Deck unchanged - nothing to do.");
        }

        Report("Downloading presentation…");
        using var pdfStream = new MemoryStream();
        var pdfDownload = await drive.Files.Export(presentationId, "application/pdf").DownloadAsync(pdfStream);
        if (pdfDownload.Status != DownloadStatus.Completed)
            throw pdfDownload.Exception ?? new IOException("Presentation download did not complete.");
        // The download leaves the stream at its end; the renderer must read from the start.
        pdfStream.Position = 0;

        // 2. Rasterize into a fresh deck folder (named by UTC timestamp)
        string deckName = "deck_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string deckDir = Path.Combine(_contentFolder, "decks", deckName);
        Directory.CreateDirectory(deckDir);

        Report("Rendering slides…");
        var pageFiles = RasterizePdf(pdfStream, deckDir);

        // 3. Slides with embedded Drive-hosted videos → download the real file
        Report("Checking for videos…");
        var videoBySlide = await DownloadDriveVideosAsync(slides, drive, presentationId, deckDir);

        // 4. Build playlist.json and swap in atomically
        var manifest = new PlaylistManifest();
        // Assumes PDF page i is slide i. A downloaded video replaces that slide's image, and
        // videos on indices past the page count are never listed.
        for (int i = 0; i < pageFiles.Count; i++)
        {
            if (videoBySlide.TryGetValue(i, out var video))
                manifest.Items.Add(new PlaylistManifestItem
                {
                    Type = "video",
                    FileName = "decks/" + deckName + "/" + video.FileName,
                    Mute = video.Mute,
                });
            else
                manifest.Items.Add(new PlaylistManifestItem
                {
                    Type = "image",
                    FileName = "decks/" + deckName + "/" + Path.GetFileName(pageFiles[i]),
                });
        }

        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        var manifestTmp = Path.Combine(_contentFolder, "playlist.json.tmp");
        var manifestPath = Path.Combine(_contentFolder, "playlist.json");
        await File.WriteAllTextAsync(manifestTmp, json);
        // Write-then-move so a reader of playlist.json never sees a half-written manifest.
        File.Move(manifestTmp, manifestPath, overwrite: true);

        // State is saved only after the new manifest is in place, so a failure at any earlier step
        // leaves the old state and the next sync tries again.
        SaveState(new SyncState { PresentationId = presentationId, ModifiedTime = modifiedTime });
        // Runs after the manifest points at the new deck. Decks from failed syncs are also removed
        // here on the next success.
        CleanupOldDecks(deckName);

        Report($"Synced \"{meta.Name}\" ({pageFiles.Count} slides, {videoBySlide.Count} videos).");
        return new SyncResult(true, true, $"Synced {pageFiles.Count} slides.");
    }

    private async Task<UserCredential> AuthorizeAsync()
    {
        using var stream = File.OpenRead(_config.CredentialsPath);
        var secrets = (await GoogleClientSecrets.FromStreamAsync(stream)).Secrets;
        string[] scopes =
        {
            DriveService.Scope.DriveReadonly,
            SlidesService.Scope.PresentationsReadonly,
        };
        // First run opens the user's browser for consent; later runs use the cached token.
        return await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets, scopes, "switchcast-user", CancellationToken.None,
            new FileDataStore(TokenDir, fullPath: true));
    }

    private List<string> RasterizePdf(MemoryStream pdfStream, string deckDir)
    {
        return PdfRenderer.RenderToFolder(pdfStream, deckDir, _config.RenderHeightPixels, "slide",
            (page, total) => Report($"Rendering slide {page} of {total}…"));
    }

    /// <summary>
    /// Finds slides with embedded video, resolves each to its Drive file, and
    /// downloads it. Returns a map of (zero-based slide index → downloaded video).
    /// </summary>
    private async Task<Dictionary<int, DeckVideo>> DownloadDriveVideosAsync(
        SlidesService slides, DriveService drive, string presentationId, string deckDir)
    {
        var result = new Dictionary<int, DeckVideo>();

        var presentation = await slides.Presentations.Get(presentationId).ExecuteAsync();
        if (presentation.Slides == null) return result;

        for (int i = 0; i < presentation.Slides.Count; i++)
        {
            var video = FindFirstVideo(presentation.Slides[i].PageElements);
            if (video == null) continue;

            // Any other source has no file to fetch, so the slide falls back to its static image.
            if (!string.Equals(video.Source, "DRIVE", StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"Slide {i + 1} has a {video.Source} video - only Drive-hosted videos can be downloaded. " +
                         "Showing the static slide instead. (Tell content authors: upload videos to Drive, not YouTube.)");
                continue;
            }

            try
            {
                // Preserve the original file extension
                var fileMeta = await drive.Files.Get(video.Id).ExecuteAsync();
                var ext = Path.GetExtension(fileMeta.Name ?? "");
                // Drive names without an extension are saved as .mp4.
                if (ext.Length == 0) ext = ".mp4";

                // D3 pads the one-based slide number, e.g. slide 7 with ".mov" gives
                // "video_slide_007.mov".
                var fileName = $"video_slide_{i + 1:D3}{ext}";
                var destPath = Path.Combine(deckDir, fileName);

                Report($"Downloading video for slide {i + 1}…");
                IDownloadProgress download;
                await using (var fs = File.Create(destPath))
                    download = await drive.Files.Get(video.Id).DownloadAsync(fs);
                if (download.Status != DownloadStatus.Completed)
                    throw download.Exception ?? new IOException("Video download did not complete.");

                result[i] = new DeckVideo(fileName, Mute: video.VideoProperties?.Mute ?? false);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to download Drive video on slide {i + 1}", ex);
            }
        }

        return result;
    }

    private static Video? FindFirstVideo(IList<PageElement>? elements)
    {
        if (elements == null) return null;
        foreach (var el in elements)
        {
            // Depth-first through groups; only the first video found on a slide is used.
            if (el.Video is { } v) return v;
            var inner = FindFirstVideo(el.ElementGroup?.Children);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>Remove deck folders other than the one just published.</summary>
    private void CleanupOldDecks(string keepDeckName)
    {
        try
        {
            var root = Path.Combine(_contentFolder, "decks");
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root))
            {
                if (Path.GetFileName(dir) == keepDeckName) continue;
                try { Directory.Delete(dir, recursive: true); }
                catch { Log.Info($"Old deck '{dir}' still in use - will retry cleanup next sync."); }
            }
        }
        catch (Exception ex) { Log.Error("Deck cleanup failed", ex); }
    }

    private static SyncState LoadState()
    {
        try
        {
            // A missing or unreadable file yields an empty state whose ID never matches a parsed
            // one, forcing a full sync.
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(StatePath)) ?? new SyncState();
        }
        catch (Exception ex) { Log.Error("Failed to read sync state", ex); }
        return new SyncState();
    }

    private static void SaveState(SyncState state)
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Error("Failed to save sync state", ex); }
    }

    private void Report(string message)
    {
        Log.Info("[Sync] " + message);
        // When started by the timer this runs on a thread-pool thread, so subscribers must marshal
        // to their own thread.
        StatusChanged?.Invoke(message);
    }

    public void Dispose()
    {
        _pollTimer?.Dispose();
        _syncGate.Dispose();
    }

    private class SyncState
    {
        public string PresentationId { get; set; } = string.Empty;
        public string? ModifiedTime { get; set; }
    }

    private record DeckVideo(string FileName, bool Mute);
}
