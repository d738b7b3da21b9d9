namespace Cloud.Dralenex.Shared.Maui.Models;

/// <summary>
/// Colour roles a command or view can take; the template selector picks a button style by it.
/// </summary>
public enum KnownColors
{
    NotSet,
    Default,
    Neutral,
    Primary,
    Secondary,
    Accent,
    Warning,
    Danger,
    Error,
    Red,
}
