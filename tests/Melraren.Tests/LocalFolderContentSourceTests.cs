/*
 * Checks how LocalFolderContentSource builds the slide list: a scan of top-level media when there
 * is no playlist, playlist.json when there is one, and videos from extras/cloud appended in both
 * cases. It also checks which file changes raise DeckChanged.
 */
using System.Text.Json;
using Melraren.Models;
using Melraren.Services;
using Xunit;

namespace Melraren.Tests;

public class LocalFolderContentSourceTests
{
    /// <summary>
    /// Writes three bytes at the relative path, creating its folders first, and returns the full
    /// path.
    /// </summary>
    private static string Touch(string folder, string relative)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        return path;
    }

    [Fact]
    public async Task FolderScanGivesTopLevelMediaByNameThenCloudVideos()
    {
        var folder = TestSetup.NewFolder();
        var b = Touch(folder, "b.png");
        var a = Touch(folder, "A.jpg");
        var clip = Touch(folder, "c.mp4");
        Touch(folder, "notes.txt");
        Touch(folder, "decks/old/slide_001.png");
        var cloudVideo = Touch(folder, "extras/cloud/m1_intro.mp4");
        Touch(folder, "extras/cloud/cloud-media.json");

        // Every slide gets 12 s, and muteAllVideos applies to videos only.
        using var source = new LocalFolderContentSource(folder, 12, muteAllVideos: true);
        var deck = await source.GetCurrentDeckAsync();

        // Top-level images and videos come sorted by name, and the cloud video follows them;
        // notes.txt, the deck subfolder and cloud-media.json are left out.
        Assert.Equal(new[] { a, b, clip, cloudVideo }, deck.Select(s => s.FilePath));
        Assert.Equal(new[] { SlideType.Image, SlideType.Image, SlideType.Video, SlideType.Video }, deck.Select(s => s.Type));
        Assert.All(deck, s => Assert.Equal(12, s.DurationSeconds));
        Assert.Equal(new[] { false, false, true, true }, deck.Select(s => s.Mute));
    }

    [Fact]
    public async Task PlaylistWinsOverTheFolderScanAndSkipsMissingFiles()
    {
        var folder = TestSetup.NewFolder();
        Touch(folder, "loose.png");
        var slide2 = Touch(folder, "decks/d/slide_002.png");
        var slide1 = Touch(folder, "decks/d/slide_001.png");
        var video = Touch(folder, "decks/d/video_slide_003.mp4");
        // The manifest's order is kept (slide 2 before slide 1), the missing gone.png is skipped,
        // and loose.png is not listed.
        var manifest = new PlaylistManifest
        {
            Items =
            {
                new() { Type = "image", FileName = "decks/d/slide_002.png" },
                new() { Type = "image", FileName = "decks/d/gone.png" },
                new() { Type = "video", FileName = "decks/d/video_slide_003.mp4", Mute = true },
                new() { Type = "image", FileName = "decks/d/slide_001.png" },
            },
        };
        File.WriteAllText(Path.Combine(folder, "playlist.json"), JsonSerializer.Serialize(manifest));
        var cloudVideo = Touch(folder, "extras/cloud/m1_intro.mp4");

        using var source = new LocalFolderContentSource(folder, 8, muteAllVideos: false);
        var deck = await source.GetCurrentDeckAsync();

        Assert.Equal(new[] { slide2, video, slide1, cloudVideo }, deck.Select(s => s.FilePath));
        // Each item's own Mute flag is kept, and the cloud video is not muted when muteAllVideos
        // is false.
        Assert.Equal(new[] { false, true, false, false }, deck.Select(s => s.Mute));
        Assert.Equal(SlideType.Video, deck[1].Type);
    }

    [Fact]
    public async Task DeckChangedFiresWhenAFileIsAddedButNotWhenLabelsAreSaved()
    {
        var folder = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "decks", "d"));
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        using var source = new LocalFolderContentSource(folder, 8, muteAllVideos: false);
        source.DeckChanged += () => changed.TrySetResult();
        // Saving labels writes into the watched folder, yet it must not raise DeckChanged within
        // the one-second wait.
        new SlideLabelStore(folder).SetLabels("FP", new[] { "xray" });
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.False(changed.Task.IsCompleted);

        Touch(folder, "decks/d/slide_001.png");
        // WhenAny returns the event task only if DeckChanged fires within 10 s.
        Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(TimeSpan.FromSeconds(10))));
    }
}
