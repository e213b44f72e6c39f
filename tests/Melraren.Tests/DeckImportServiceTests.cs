using System.Text;
using System.Text.Json;
using Melraren.Models;
using Melraren.Services;
using Xunit;

namespace Melraren.Tests;

public class DeckImportServiceTests
{
    /// <summary>Writes a minimal two-page PDF (text, xref offsets computed here).</summary>
    private static string WriteTwoPagePdf(string folder)
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var path = Path.Combine(folder, "deck.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    private static PlaylistManifest ReadManifest(string path) =>
        JsonSerializer.Deserialize<PlaylistManifest>(File.ReadAllText(path))!;

    [Fact]
    public async Task Two_page_pdf_imports_to_two_slides_and_becomes_the_playlist()
    {
        var content = TestSetup.NewFolder();
        var pdf = WriteTwoPagePdf(TestSetup.NewFolder());
        Directory.CreateDirectory(Path.Combine(content, "decks", "cloud_a"));
        File.WriteAllText(Path.Combine(content, "decks", "cloud_a", "slide_009.png"), "old rev");
        Directory.CreateDirectory(Path.Combine(content, "decks", "cloud_b"));
        Directory.CreateDirectory(Path.Combine(content, "decks", "deck_old"));
        var progress = new List<(int, int)>();

        var count = await DeckImportService.ImportAsync(new[] { pdf }, content, 480, _ => { },
            (done, total) => progress.Add((done, total)), deckFolder: "cloud_a", keepFolders: new List<string> { "cloud_b" });

        Assert.Equal(2, count);
        Assert.Equal(new[] { (1, 2), (2, 2) }, progress);
        var expected = new[] { "decks/cloud_a/slide_001.png", "decks/cloud_a/slide_002.png" };
        Assert.Equal(expected, ReadManifest(Path.Combine(content, "playlist.json")).Items.Select(i => i.FileName));
        Assert.Equal(expected, ReadManifest(Path.Combine(content, "decks", "cloud_a", "deck.json")).Items.Select(i => i.FileName));
        Assert.All(expected, f => Assert.True(new FileInfo(Path.Combine(content, f)).Length > 0));
        Assert.False(File.Exists(Path.Combine(content, "decks", "cloud_a", "slide_009.png")));
        Assert.Equal(new[] { "cloud_a", "cloud_b" },
            Directory.GetDirectories(Path.Combine(content, "decks")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ActivateCachedDeck_switches_back_and_refuses_a_deck_whose_files_are_gone()
    {
        var content = TestSetup.NewFolder();
        var pdf = WriteTwoPagePdf(TestSetup.NewFolder());
        await DeckImportService.ImportAsync(new[] { pdf }, content, 480, _ => { });
        var first = Path.GetFileName(Directory.GetDirectories(Path.Combine(content, "decks")).Single());
        Assert.StartsWith("deck_", first);
        await DeckImportService.ImportAsync(new[] { pdf }, content, 480, _ => { },
            deckFolder: "cloud_b", keepFolders: new List<string> { first });
        var playlist = Path.Combine(content, "playlist.json");

        Assert.True(DeckImportService.ActivateCachedDeck(content, first));
        Assert.Equal(File.ReadAllText(Path.Combine(content, "decks", first, "deck.json")), File.ReadAllText(playlist));

        File.Delete(Path.Combine(content, "decks", "cloud_b", "slide_002.png"));
        Assert.False(DeckImportService.ActivateCachedDeck(content, "cloud_b"));
        Assert.False(DeckImportService.ActivateCachedDeck(content, "cloud_missing"));
        Assert.All(ReadManifest(playlist).Items, i => Assert.StartsWith("decks/" + first + "/", i.FileName));
    }
}
