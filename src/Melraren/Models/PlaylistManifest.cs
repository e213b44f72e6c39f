namespace Melraren.Models;

/// <summary>
/// A deck's play order: playlist.json in the content folder (the active deck) and
/// decks/&lt;folder&gt;/deck.json (a rendered deck). FileName is relative to the content folder.
/// </summary>
public class PlaylistManifest
{
    public List<PlaylistManifestItem> Items { get; set; } = new();
}

public class PlaylistManifestItem
{
    /// <summary>"image" or "video".</summary>
    public string Type { get; set; } = "image";

    public string FileName { get; set; } = string.Empty;

    public bool Mute { get; set; }
}
