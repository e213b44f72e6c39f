/*
 * Keeps locally cached cloud presentation decks and their attached videos in step with what the
 * server reports for a deck. SyncDeckAsync either does nothing, switches to a cached render, or
 * downloads and renders the deck PDF. It then records the outcome in a JSON state file and trims
 * the cache. SyncMediaAsync separately reconciles the deck's video list against a manifest in
 * extras/cloud, and IsCurrent reads both records to tell whether either sync would change
 * anything. State and manifest are reloaded from disk on each call, so calls share them only
 * through those files plus one static flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melraren.Services
{
    public static class CloudDeckSyncService
    {
        /// <summary>
        /// Upper bound on cached deck entries, the active deck included; EvictBeyondCache enforces
        /// it after each fresh download.
        /// </summary>
        const int CacheSize = 3;
        /// <summary>
        /// Set after the first thumbnail push on an unchanged active deck, so later steady-state
        /// passes skip the push; it lives only in memory and resets when the process restarts.
        /// </summary>
        static bool _steadyStatePushDone;
        /// <summary>
        /// Per-user state file holding the active deck id and one cache entry per deck id.
        /// </summary>
        static string StatePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melraren", "clouddeck_state.json");

        public static bool IsCurrent(MelrarenApiClient.DeckDto deck, string contentFolder)
        {
            // A deck not yet FileReady counts as current, matching SyncDeckAsync, which declines
            // to sync it.
            if (!deck.FileReady) return true;
            var state = LoadState();
            if (state.ActiveDeckId != deck.Id) return false;
            // A null server revision is compared as empty, the same way SyncDeckAsync stores it.
            if (!state.Decks.TryGetValue(deck.Id, out var e) || e.Rev != (deck.Rev ?? "")) return false;
            return IsMediaCurrent(deck, contentFolder);
        }

        static bool IsMediaCurrent(MelrarenApiClient.DeckDto deck, string contentFolder)
        {
            var cloudDir = Path.Combine(contentFolder, "extras", "cloud");
            var have = LoadManifest(Path.Combine(cloudDir, "cloud-media.json"));
            var want = deck.Media ?? new List<MelrarenApiClient.MediaDto>();
            // The count check catches stale extra local entries that the per-id check below would
            // miss; e.g. two wanted videos against three in the manifest fails here without
            // checking any file.
            if (want.Count != have.Count) return false;
            return want.All(m => have.TryGetValue(m.Id, out var e)
                && e.Rev == (m.Rev ?? string.Empty)
                && File.Exists(Path.Combine(cloudDir, e.FileName)));
        }

        /// <summary>
        /// Make one cloud deck the active presentation: switch to a cached copy when
        /// revision + files match, otherwise download from the server, cache it, and
        /// switch. Switching is a marker/file swap - no re-render.
        /// Returns true when the active deck changed.
        /// </summary>
        public static async Task<bool> SyncDeckAsync(MelrarenApiClient api, MelrarenApiClient.DeckDto deck,
            string contentFolder, int renderHeightPixels, Action<string> report,
            Action<string, int?, string?>? reportStatus = null)
        {
            if (!deck.FileReady)
            {
                report("Deck \"" + deck.Name + "\" is still preparing in the cloud - it syncs on the next pass.");
                return false;
            }

            var state = LoadState();
            var wantRev = deck.Rev ?? string.Empty;

            // Steady state: the deck is already active at the wanted revision, so nothing is
            // switched or rendered.
            if (state.ActiveDeckId == deck.Id && state.Decks.TryGetValue(deck.Id, out var activeEntry) &&
                activeEntry.Rev == wantRev)
                {
                    if (!_steadyStatePushDone)
                    {
                        _steadyStatePushDone = true;
                        await SlideThumbSyncService.PushDeckAsync(api, deck.Id, deck.Rev, contentFolder, activeEntry.Folder);
                    }
                    return false;   // already current
                }

            // Fast path: a different cached deck at the current revision.
            if (state.Decks.TryGetValue(deck.Id, out var cached) && cached.Rev == wantRev &&
                DeckImportService.ActivateCachedDeck(contentFolder, cached.Folder))
            {
                // Reached only when ActivateCachedDeck succeeded; if it returns false, control
                // falls through to a full download. Refreshing LastUsedUtc keeps this deck from
                // being the next one evicted.
                state.ActiveDeckId = deck.Id;
                cached.LastUsedUtc = DateTime.UtcNow;
                SaveState(state);
                reportStatus?.Invoke("ready", null, null);
                report("Switched to \"" + deck.Name + "\" from the local cache - instant.");
                await SlideThumbSyncService.PushDeckAsync(api, deck.Id, deck.Rev, contentFolder, cached.Folder);
                return true;
            }

            // The folder name depends only on the deck id, so a new revision of the same deck is
            // imported under the same name and the cache keeps one entry per deck.
            var folder = "cloud_" + deck.Id;
            // A fresh GUID gives each call its own temp PDF; the finally block deletes it whether
            // the sync succeeds or fails.
            var tmpPdf = Path.Combine(Path.GetTempPath(), $"melraren_deck_{Guid.NewGuid():N}.pdf");
            try
            {
                report("Downloading \"" + deck.Name + "\" from your Melraren cloud…");
                reportStatus?.Invoke("downloading", 0, null);
                await api.DownloadDeckFileAsync(tmpPdf,
                    p => reportStatus?.Invoke("downloading", p, null));
                report("Rendering slides…");
                reportStatus?.Invoke("rendering", 0, null);
                // Keep other cached cloud decks alive through render-only cleanup.
                var siblings = state.Decks.Values.Select(e => e.Folder).ToList();
                // Progress is a whole-number percent, e.g. done 3 of total 12 gives 25; a total of
                // 0 reports 0 instead of dividing by zero.
                var count = await DeckImportService.ImportAsync(new[] { tmpPdf }, contentFolder,
                    renderHeightPixels, report,
                    (done, total) => reportStatus?.Invoke("rendering", total > 0 ? done * 100 / total : 0, null),
                    folder, siblings);

                // The cache entry and active id change only after the import returned; a failure
                // rethrows before this point, leaving the previous state file as it was.
                state.Decks[deck.Id] = new CacheEntry { Rev = wantRev, Folder = folder, LastUsedUtc = DateTime.UtcNow };
                state.ActiveDeckId = deck.Id;
                // Eviction runs after this deck is made active, so it can never remove the deck
                // just downloaded.
                EvictBeyondCache(state, contentFolder);
                SaveState(state);
                reportStatus?.Invoke("ready", null, null);
                report($"Synced {count} slides (private deck).");
                await SlideThumbSyncService.PushDeckAsync(api, deck.Id, deck.Rev, contentFolder, folder);
                return true;
            }
            catch (Exception ex)
            {
                // Reports the error status, then rethrows so the caller still sees the exception.
                reportStatus?.Invoke("error", null, ex.Message);
                throw;
            }
            finally
            {
                try { File.Delete(tmpPdf); } catch { }
            }
        }

        // Keep at most CacheSize cached decks, the active one always among them; drop the least recently used.
        static void EvictBeyondCache(CacheState state, string contentFolder)
        {
            // Example: four entries with a limit of three gives excess 1, so the oldest non-active
            // entry goes. The entry is removed from state even if deleting its folder fails.
            var droppable = state.Decks.Where(kv => kv.Key != state.ActiveDeckId)
                .OrderBy(kv => kv.Value.LastUsedUtc).ToList();
            var excess = Math.Max(0, state.Decks.Count - CacheSize);
            foreach (var (deckId, entry) in droppable.Take(excess))
            {
                try { Directory.Delete(Path.Combine(contentFolder, "decks", entry.Folder), true); } catch { }
                state.Decks.Remove(deckId);
                Log.Info("Evicted cached deck '" + entry.Folder + "' (LRU).");
            }
        }

        /// <summary>
        /// Make the deck's videos match its (private) media list - newly assigned ones
        /// download into extras/cloud, removed ones get deleted.
        /// </summary>
        public static async Task SyncMediaAsync(MelrarenApiClient api, MelrarenApiClient.DeckDto deck,
            string contentFolder, Action<string> report)
        {
            var cloudDir = Path.Combine(contentFolder, "extras", "cloud");
            Directory.CreateDirectory(cloudDir);
            var manifestPath = Path.Combine(cloudDir, "cloud-media.json");
            var have = LoadManifest(manifestPath);
            var want = deck.Media ?? new List<MelrarenApiClient.MediaDto>();

            // Drops manifest entries whose id the deck no longer lists; ToList snapshots them
            // because the loop removes from the same dictionary.
            foreach (var (id, entry) in have.Where(kv => want.All(m => m.Id != kv.Key)).ToList())
            {
                try { File.Delete(Path.Combine(cloudDir, entry.FileName)); } catch { }
                have.Remove(id);
                report("Removed video \"" + entry.FileName + "\".");
            }

            foreach (var m in want)
            {
                // A matching revision is not enough: a missing local file also forces a
                // re-download.
                if (have.TryGetValue(m.Id, out var e) && e.Rev == (m.Rev ?? string.Empty) &&
                    File.Exists(Path.Combine(cloudDir, e.FileName)))
                    continue;

                // Invalid file name characters are removed, and the id prefix keeps two videos
                // with the same name from sharing a file.
                var safeName = string.Concat(m.Name.Split(Path.GetInvalidFileNameChars()));
                var fileName = m.Id + "_" + safeName;   // unique local name
                var target = Path.Combine(cloudDir, fileName);
                // Downloading to a .part file and then moving it with overwrite replaces the
                // target only after the download completed.
                var tmp = target + ".part";
                report("Downloading video \"" + m.Name + "\"…");
                try
                {
                    await api.DownloadMediaAsync(m.Id, tmp);
                    // When the video's name changed, the file under the old name would otherwise
                    // stay behind untracked.
                    if (e != null && e.FileName != fileName)
                        try { File.Delete(Path.Combine(cloudDir, e.FileName)); } catch { }
                    File.Move(tmp, target, true);
                    have[m.Id] = new MediaEntry { FileName = fileName, Rev = m.Rev ?? string.Empty };
                    report("Video \"" + m.Name + "\" ready - it plays after the slides.");
                }
                catch (Exception ex)
                {
                    // The old manifest entry is left untouched, so the next sync tries again, and
                    // the remaining videos still download.
                    try { File.Delete(tmp); } catch { }
                    Log.Error("Downloading video '" + m.Name + "' failed (will retry next sync)", ex);
                }
            }

            // Saved once after the loop, including removals, even when some downloads failed.
            SaveManifest(manifestPath, have);
        }

        /// <summary>
        /// A missing, unreadable or null manifest becomes empty, which IsMediaCurrent treats as a
        /// mismatch unless the deck lists no videos.
        /// </summary>
        static Dictionary<string, MediaEntry> LoadManifest(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<Dictionary<string, MediaEntry>>(File.ReadAllText(path))
                           ?? new Dictionary<string, MediaEntry>();
            }
            catch (Exception ex) { Log.Error("Reading cloud media manifest failed", ex); }
            return new Dictionary<string, MediaEntry>();
        }
        /// <summary>
        /// Write failures are logged, not thrown, so a sync can finish with the file on disk older
        /// than memory.
        /// </summary>
        static void SaveManifest(string path, Dictionary<string, MediaEntry> manifest)
        {
            try { File.WriteAllText(path, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { Log.Error("Saving cloud media manifest failed", ex); }
        }

        /// <summary>
        /// Serialized shape of the state file; an empty ActiveDeckId means no cloud deck is active.
        /// </summary>
        sealed class CacheState
        {
            public string ActiveDeckId { get; set; } = string.Empty;
            public Dictionary<string, CacheEntry> Decks { get; set; } = new();
        }
        sealed class CacheEntry
        {
            public string Rev { get; set; } = string.Empty;
            public string Folder { get; set; } = string.Empty;
            public DateTime LastUsedUtc { get; set; }
        }

        sealed class MediaEntry
        {
            public string FileName { get; set; } = string.Empty;
            public string Rev { get; set; } = string.Empty;
        }

        /// <summary>
        /// A missing file, a parse error or null Decks all yield an empty state, making every deck
        /// look uncached so the next sync downloads it again.
        /// </summary>
        static CacheState LoadState()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    var s = JsonSerializer.Deserialize<CacheState>(File.ReadAllText(StatePath));
                    if (s?.Decks != null) return s;
                }
            }
            catch (Exception ex) { Log.Error("Reading cloud deck state failed", ex); }
            return new CacheState();
        }

        static void SaveState(CacheState state)
        {
            try
            {
                // Creates the folder first because the first save may run before it exists; like
                // SaveManifest, failures are only logged.
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Log.Error("Saving cloud deck state failed", ex); }
        }
    }
}
