/*
 * Holds the four hotkey bindings as plain strings, each defaulting to a Ctrl+Shift digit
 * combination from 5 to 8; AppConfig carries one instance in its Hotkeys property.
 */
namespace Melraren.Models;

public class HotkeySettings
{
    /// <summary>Default Ctrl+Shift+5.</summary>
    public string MirrorMode { get; set; } = "Ctrl+Shift+5";

    /// <summary>Default Ctrl+Shift+6.</summary>
    public string PresentMode { get; set; } = "Ctrl+Shift+6";

    /// <summary>Default Ctrl+Shift+7.</summary>
    public string JumpPanel { get; set; } = "Ctrl+Shift+7";

    /// <summary>Default Ctrl+Shift+8.</summary>
    public string EmergencyStop { get; set; } = "Ctrl+Shift+8";
}
