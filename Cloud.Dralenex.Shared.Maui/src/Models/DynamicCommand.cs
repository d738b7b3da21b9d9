/*
 * Holds an action or command, its parameter, label, icon and color, and a per-parameter visibility
 * test for one dynamic command entry.
 */
using System.Windows.Input;
using MauiIcons.Material.Outlined;

namespace Cloud.Dralenex.Shared.Maui.Models;

public class DynamicCommand
{
    public Action<object>? Action { get; set; }
    public ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
    public string? DisplayName { get; set; }
    public Func<object, string>? DisplayNameFunc { get; set; }
    public string? Glyph { get; set; }
    public MaterialOutlinedIcons Icon { get; set; }
    /// <summary>
    /// Defaults to always visible, so a command with no test is shown for every parameter.
    /// </summary>
    public Func<object, bool> IsVisibleFunc { get; set; } = _ => true;
    public KnownColors Color { get; set; } = KnownColors.Neutral;
    public bool ShowDisplayNameAsStatusMessage { get; set; }

    /// <summary>
    /// A copy of this command with another label; the command list itself stays unchanged.
    /// </summary>
    public DynamicCommand WithDisplayName(string displayName)
    {
        // MemberwiseClone is shallow: the copy shares the same delegates, command and parameter
        // object.
        var copy = (DynamicCommand)MemberwiseClone();
        copy.DisplayName = displayName;
        return copy;
    }
}
