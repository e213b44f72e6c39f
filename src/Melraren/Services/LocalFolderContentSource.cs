using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>
/// The slideshow's deck from the content folder: the items of playlist.json when there is one,
/// else the images and videos at the folder's top level by name; then the cloud deck's videos in
/// extras/cloud. Raises <see cref="DeckChanged"/> when anything under the folder changes but the
/// slide labels file.
/// </summary>
public sealed class LocalFolderContentSource : IContentSource, IDisposable
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm" };

    private readonly string _folder;
    private readonly int _durationSeconds;
    private readonly bool _muteAllVideos;
    private readonly FileSystemWatcher? _watcher;

    /// <inheritdoc />
    public event Action? DeckChanged;

    /// <summary>Watches <paramref name="folder"/>, creating it when missing so it can be watched.</summary>
    public LocalFolderContentSource(string folder, int defaultSlideDurationSeconds, bool muteAllVideos)
    {
        _folder = Path.GetFullPath(folder);
        _durationSeconds = defaultSlideDurationSeconds;
        _muteAllVideos = muteAllVideos;

        try
        {
            Directory.CreateDirectory(_folder);
            _watcher = new FileSystemWatcher(_folder) { IncludeSubdirectories = true };
            _watcher.Created += OnFolderChanged;
            _watcher.Changed += OnFolderChanged;
            _watcher.Deleted += OnFolderChanged;
            _watcher.Renamed += OnFolderChanged;
            _watcher.Error += (_, e) =>
            {
                Log.Warn("Content folder watcher error: " + e.GetException().Message);
                DeckChanged?.Invoke();
            };
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Log.Error($"Cannot watch content folder '{_folder}' - changes need a restart", ex);
        }
    }

    /// <inheritdoc />
    public Task<List<SlideItem>> GetCurrentDeckAsync() => Task.Run(LoadDeck);

    private List<SlideItem> LoadDeck()
    {
        var deck = new List<SlideItem>();
        if (!Directory.Exists(_folder)) return deck;

        var manifest = ReadPlaylist();
        if (manifest != null)
        {
            foreach (var item in manifest.Items)
            {
                var type = string.Equals(item.Type, "video", StringComparison.OrdinalIgnoreCase)
                    ? SlideType.Video : SlideType.Image;
                Add(deck, Path.GetFullPath(Path.Combine(_folder, item.FileName)), type, item.Mute);
            }
        }
        else
        {
            AddMediaFiles(deck, _folder, includeImages: true);
        }

        // The cloud deck's videos play after the slides.
        AddMediaFiles(deck, Path.Combine(_folder, "extras", "cloud"), includeImages: false);
        return deck;
    }

    private PlaylistManifest? ReadPlaylist()
    {
        var path = Path.Combine(_folder, "playlist.json");
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<PlaylistManifest>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Log.Error("Reading playlist.json failed - showing the folder's files instead", ex);
            return null;
        }
    }

    private void AddMediaFiles(List<SlideItem> deck, string dir, bool includeImages)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var path in Directory.GetFiles(dir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var ext = Path.GetExtension(path);
            if (VideoExtensions.Contains(ext)) Add(deck, path, SlideType.Video, mute: false);
            else if (includeImages && ImageExtensions.Contains(ext)) Add(deck, path, SlideType.Image, mute: false);
        }
    }

    private void Add(List<SlideItem> deck, string path, SlideType type, bool mute)
    {
        if (!File.Exists(path)) return;   // gone since the playlist was written
        deck.Add(new SlideItem
        {
            Type = type,
            FilePath = path,
            DurationSeconds = _durationSeconds,
            Mute = type == SlideType.Video && (mute || _muteAllVideos),
        });
    }

    private void OnFolderChanged(object sender, FileSystemEventArgs e)
    {
        // SlideLabelStore's writes (labels file and its temp file) don't change the deck.
        if (e.Name is SlideLabelStore.FileName or SlideLabelStore.FileName + ".tmp") return;
        DeckChanged?.Invoke();
    }

    /// <summary>Stops watching the folder.</summary>
    public void Dispose()
    {
        if (_watcher == null) return;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
    }
}
