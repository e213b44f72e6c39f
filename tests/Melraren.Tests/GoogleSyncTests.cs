/*
 * Checks input handling in the Google Slides sync services: links that cannot be used and disabled
 * sync both fail before anything is written to the content folder, and presentation ids are read
 * from full URLs or from bare ids.
 */
using Melraren.Models;
using Melraren.Services;
using Xunit;

namespace Melraren.Tests;

public class GoogleSyncTests
{
    /// <summary>
    /// A published link and a non-Google address are both refused, each with a message containing
    /// its hint.
    /// </summary>
    [Theory]
    [InlineData("https://docs.google.com/presentation/d/e/2PACX-1vRabcdefghijk/pub?start=false", "\"Publish to the web\" link")]
    [InlineData("https://example.com/slides/mine", "doesn't look like a Google Slides share link")]
    public async Task PublicLinkSyncRefusesUnusableLinks(string link, string why)
    {
        var folder = TestSetup.NewFolder();
        using var sync = new PublicSlidesSyncService(new GoogleSyncConfig { Enabled = true, PublicLink = link }, folder);
        string? status = null;
        sync.StatusChanged += s => status = s;

        var result = await sync.SyncNowAsync();

        Assert.False(result.Ok);
        Assert.Contains(why, result.Message);
        // The same message is raised through StatusChanged.
        Assert.Equal(result.Message, status);
        Assert.False(File.Exists(Path.Combine(folder, "playlist.json")));
    }

    [Fact]
    public async Task PublicLinkSyncDoesNothingWhileDisabled()
    {
        var folder = TestSetup.NewFolder();
        var config = new GoogleSyncConfig { Enabled = false, PublicLink = "https://docs.google.com/presentation/d/1AbCdEfGhIjKlMnOp/edit" };
        using var sync = new PublicSlidesSyncService(config, folder);

        // force does not override a disabled sync, and the folder stays empty.
        var result = await sync.SyncNowAsync(force: true);

        Assert.False(result.Ok);
        Assert.False(result.Changed);
        Assert.Equal("Google sync is disabled in Settings.", result.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    /// <summary>
    /// The id is the segment after /d/; surrounding spaces are trimmed, and text with a space
    /// inside gives null.
    /// </summary>
    [Theory]
    [InlineData("https://docs.google.com/presentation/d/1AbC_dEf-GhIjKlMn/edit#slide=id.p", "1AbC_dEf-GhIjKlMn")]
    [InlineData("  1AbC_dEf-GhIjKlMn ", "1AbC_dEf-GhIjKlMn")]
    [InlineData("not a deck", null)]
    public void ParsePresentationIdReadsUrlsAndBareIds(string input, string? expected)
    {
        Assert.Equal(expected, GoogleSlidesSyncService.ParsePresentationId(input));
    }
}
