/*
 * Describes one slide: media type, file path, seconds shown, and mute flag.
 */
namespace Melraren.Models;

public class SlideItem
{
    public SlideType Type { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public int DurationSeconds { get; set; } = 8;

    public bool Mute { get; set; }
}
