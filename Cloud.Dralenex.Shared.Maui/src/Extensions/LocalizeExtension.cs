/*
 * A markup extension that turns ResourceKey into text through LocalizeHelper once, when the XAML
 * is loaded. The returned string does not follow later language changes by itself.
 */
using Cloud.Dralenex.Shared.Maui.Helpers;

namespace Cloud.Dralenex.Shared.Maui.Extensions;

/// <summary>
/// {ext:Localize ResourceKey=ui.home} gives the text of the key in the current language.
/// </summary>
public class LocalizeExtension : BindableObject, IMarkupExtension<string>
{
    public static readonly BindableProperty ResourceKeyProperty = BindableProperty.Create(nameof(ResourceKey), typeof(string), typeof(LocalizeExtension));

    public string? ResourceKey
    {
        get => (string?)GetValue(ResourceKeyProperty);
        set => SetValue(ResourceKeyProperty, value);
    }

    /// <summary>
    /// A key that is not set gives an empty string, without calling LocalizeHelper.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider) => ResourceKey == null ? string.Empty : LocalizeHelper.Localize(ResourceKey);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
