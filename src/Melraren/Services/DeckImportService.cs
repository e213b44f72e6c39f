using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>
/// Renders PDF decks into the content folder's decks/&lt;folder&gt;/ (slide_001.png, … plus deck.json)
/// and makes a deck the active one by swapping its deck.json in as playlist.json.
/// </summary>
public static class DeckImportService
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Renders <paramref name="pdfPaths"/> (in order) into contentFolder/decks/<paramref name="deckFolder"/>
    /// (a new deck_&lt;UTC stamp&gt; folder when null; an existing folder's contents are replaced), writes its
    /// deck.json, makes it the active deck and deletes the other deck folders but <paramref name="keepFolders"/>.
    /// Returns the slide count. Rendering runs off the calling thread.
    /// </summary>
    public static Task<int> ImportAsync(IEnumerable<string> pdfPaths, string contentFolder, int renderHeightPixels,
        Action<string> report, Action<int, int>? progress = null, string? deckFolder = null,
        IEnumerable<string>? keepFolders = null)
    {
        var pdfs = pdfPaths.ToList();
        var keep = keepFolders?.ToList() ?? new List<string>();
        return Task.Run(() => Import(pdfs, contentFolder, renderHeightPixels, report, progress, deckFolder, keep));
    }

    private static int Import(List<string> pdfs, string contentFolder, int renderHeightPixels,
        Action<string> report, Action<int, int>? progress, string? deckFolder, List<string> keepFolders)
    {
        var name = deckFolder ?? "deck_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        var decksDir = Path.Combine(contentFolder, "decks");
        var deckDir = Path.Combine(decksDir, name);
        var staging = Path.Combine(decksDir, name + ".rendering");
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);

        int count;
        try
        {
            // Render every PDF into the staging folder, then number the pages across them.
            int total = pdfs.Sum(PdfRenderer.GetPageCount);
            int done = 0;
            var pages = new List<string>();
            for (int i = 0; i < pdfs.Count; i++)
            {
                using var pdf = File.OpenRead(pdfs[i]);
                pages.AddRange(PdfRenderer.RenderToFolder(pdf, staging, renderHeightPixels, $"pdf{i + 1}", (_, _) =>
                {
                    done++;
                    report($"Rendering slide {done} of {total}…");
                    progress?.Invoke(done, total);
                }));
            }
            if (pages.Count == 0)
                throw new InvalidOperationException("The PDF has no pages.");

            var manifest = new PlaylistManifest();
            for (int i = 0; i < pages.Count; i++)
            {
                var fileName = $"slide_{i + 1:D3}.png";
                File.Move(pages[i], Path.Combine(staging, fileName));
                manifest.Items.Add(new PlaylistManifestItem { Type = "image", FileName = "decks/" + name + "/" + fileName });
            }
            var json = JsonSerializer.Serialize(manifest, Indented);
            File.WriteAllText(Path.Combine(staging, "deck.json"), json);

            // Swap the rendered deck in (a cloud deck re-rendered at a new revision replaces its folder).
            if (Directory.Exists(deckDir)) Directory.Delete(deckDir, recursive: true);
            Directory.Move(staging, deckDir);
            WritePlaylist(contentFolder, json);
            count = pages.Count;
            Log.Info($"[Import] Rendered {count} slides into decks/{name} and made it the active deck.");
        }
        finally
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
        }

        DeleteOtherDecks(decksDir, keepFolders.Append(name));
        return count;
    }

    /// <summary>
    /// Makes the rendered deck decks/<paramref name="deckFolder"/> the active one (its deck.json
    /// replaces playlist.json atomically; no re-render). False when its deck.json or a file it names is missing.
    /// </summary>
    public static bool ActivateCachedDeck(string contentFolder, string deckFolder)
    {
        var deckJson = Path.Combine(contentFolder, "decks", deckFolder, "deck.json");
        try
        {
            if (!File.Exists(deckJson)) return false;
            var json = File.ReadAllText(deckJson);
            var manifest = JsonSerializer.Deserialize<PlaylistManifest>(json);
            if (manifest == null || manifest.Items.Count == 0 ||
                manifest.Items.Any(item => !File.Exists(Path.Combine(contentFolder, item.FileName))))
            {
                Log.Warn($"Cached deck '{deckFolder}' is incomplete - it will be rendered again.");
                return false;
            }

            WritePlaylist(contentFolder, json);
            Log.Info($"[Import] Activated cached deck '{deckFolder}'.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"Activating cached deck '{deckFolder}' failed", ex);
            return false;
        }
    }

    private static void WritePlaylist(string contentFolder, string json)
    {
        var manifestTmp = Path.Combine(contentFolder, "playlist.json.tmp");
        File.WriteAllText(manifestTmp, json);
        File.Move(manifestTmp, Path.Combine(contentFolder, "playlist.json"), overwrite: true);
    }

    /// <summary>Removes the deck folders not named in <paramref name="keep"/>.</summary>
    private static void DeleteOtherDecks(string decksDir, IEnumerable<string> keep)
    {
        var keepSet = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        foreach (var dir in Directory.GetDirectories(decksDir))
        {
            if (keepSet.Contains(Path.GetFileName(dir))) continue;
            try { Directory.Delete(dir, recursive: true); }
            catch { Log.Info($"Old deck '{dir}' still in use - will retry cleanup next import."); }
        }
    }
}
