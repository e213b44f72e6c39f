/*
 * Imports a generated two-page PDF into a content folder and checks the rendered slides,
 * playlist.json and the per-deck deck.json, the clean-up of other deck folders, and switching back
 * to a cached deck with ActivateCachedDeck. It also checks that a deck whose files are gone, or
 * whose folder is missing, is refused while the current playlist stays as it was.
 */
using System.Text.Json;
using Melraren.Models;
using Melraren.Services;
using Xunit;

namespace Melraren.Tests;

public class DeckImportServiceTests
{
    private static string WriteTwoPagePdf(string folder)
    {
        var path = Path.Combine(folder, "deck.pdf");
        File.WriteAllBytes(path, TestPdf.TwoPages());
        return path;
    }

    private static PlaylistManifest ReadManifest(string path) =>
        JsonSerializer.Deserialize<PlaylistManifest>(File.ReadAllText(path))!;

    [Fact]
    public async Task TwoPagePdfImportsToTwoSlidesAndBecomesThePlaylist()
    {
        var content = TestSetup.NewFolder();
        var pdf = WriteTwoPagePdf(TestSetup.NewFolder());
        // Sets up cloud_a with a stale slide to be cleared, cloud_b to be kept, and deck_old,
        // which is not on the keep list.
        Directory.CreateDirectory(Path.Combine(content, "decks", "cloud_a"));
        File.WriteAllText(Path.Combine(content, "decks", "cloud_a", "slide_009.png"), "old rev");
        Directory.CreateDirectory(Path.Combine(content, "decks", "cloud_b"));
        Directory.CreateDirectory(Path.Combine(content, "decks", "deck_old"));
        var progress = new List<(int, int)>();

        // Imports into cloud_a and keeps cloud_b; status messages are ignored and progress is
        // recorded as (done, total).
        var count = await DeckImportService.ImportAsync(new[] { pdf }, content, 480, _ => { },
            (done, total) => progress.Add((done, total)), deckFolder: "cloud_a", keepFolders: new List<string> { "cloud_b" });

        Assert.Equal(2, count);
        // Progress is reported after each page: (1, 2) and then (2, 2).
        Assert.Equal(new[] { (1, 2), (2, 2) }, progress);
        var expected = new[] { "decks/cloud_a/slide_001.png", "decks/cloud_a/slide_002.png" };
        Assert.Equal(expected, ReadManifest(Path.Combine(content, "playlist.json")).Items.Select(i => i.FileName));
        Assert.Equal(expected, ReadManifest(Path.Combine(content, "decks", "cloud_a", "deck.json")).Items.Select(i => i.FileName));
        Assert.All(expected, f => Assert.True(new FileInfo(Path.Combine(content, f)).Length > 0));
        // Re-importing into an existing deck folder clears its earlier files.
        Assert.False(File.Exists(Path.Combine(content, "decks", "cloud_a", "slide_009.png")));
        // Only the target folder and the keep list survive, so deck_old is removed.
        Assert.Equal(new[] { "cloud_a", "cloud_b" },
            Directory.GetDirectories(Path.Combine(content, "decks")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ActivateCachedDeckSwitchesBackAndRefusesADeckWhoseFilesAreGone()
    {
        var content = TestSetup.NewFolder();
        var pdf = WriteTwoPagePdf(TestSetup.NewFolder());
        // Without a deckFolder the import creates a folder whose name starts with deck_.
        await DeckImportService.ImportAsync(new[] { pdf }, content, 480, _ => { });
        var first = Path.GetFileName(Directory.GetDirectories(Path.Combine(content, "decks")).Single());
        Assert.StartsWith("deck_", first);
        await DeckImportService.ImportAsync(new[] { pdf }, content, 480, _ => { },
            deckFolder: "cloud_b", keepFolders: new List<string> { first });
        var playlist = Path.Combine(content, "playlist.json");

        // Activation copies the deck's deck.json into playlist.json unchanged.
        Assert.True(DeckImportService.ActivateCachedDeck(content, first));
        Assert.Equal(File.ReadAllText(Path.Combine(content, "decks", first, "deck.json")), File.ReadAllText(playlist));

        File.Delete(Path.Combine(content, "decks", "cloud_b", "slide_002.png"));
        // A deck with a missing slide file is refused, as is a folder that does not exist.
        Assert.False(DeckImportService.ActivateCachedDeck(content, "cloud_b"));
        Assert.False(DeckImportService.ActivateCachedDeck(content, "cloud_missing"));
        // The refused activations left the playlist on the first deck.
        Assert.All(ReadManifest(playlist).Items, i => Assert.StartsWith("decks/" + first + "/", i.FileName));
    }
}
