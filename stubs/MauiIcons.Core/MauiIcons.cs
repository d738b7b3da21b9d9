// Stands in for the MauiIcons.Core package: the icon markup extension base, MauiIcon and
// UseMauiIconsCore. A glyph is the icon's number in the Unicode private use area (U+E000 + value).
using System.Globalization;

namespace MauiIcons.Core;

public sealed class MauiIconsBuilder
{
    public static double DefaultIconSize { get; private set; } = 30;

    public MauiIconsBuilder SetDefaultIconSize(double size) { DefaultIconSize = size; return this; }
    // Font override and auto scaling concern the device's rendering only.
    public MauiIconsBuilder SetDefaultFontOverride(bool value) => this;
    public MauiIconsBuilder SetDefaultIconAutoScaling(bool value) => this;
}

public static class MauiIconsCoreBuilderExtensions
{
    public static MauiAppBuilder UseMauiIconsCore(this MauiAppBuilder builder, Action<MauiIconsBuilder>? options = null)
    {
        options?.Invoke(new MauiIconsBuilder());
        return builder;
    }
}

public class MauiIcon
{
    public Enum? Icon { get; set; }

    public static string Glyph(Enum icon) => char.ConvertFromUtf32(0xE000 + Convert.ToInt32(icon, CultureInfo.InvariantCulture));

    public static FontImageSource ToImageSource(Enum icon, Color? color, double size)
        => new() { Glyph = Glyph(icon), FontFamily = icon.GetType().Name, Color = color, Size = size };

    public static explicit operator FontImageSource(MauiIcon icon) => ToImageSource(icon.Icon!, null, MauiIconsBuilder.DefaultIconSize);
}

/// <summary>
/// Yields a binding to the target: a glyph string for text properties, a FontImageSource otherwise.
/// Its own properties may be bound; they read the target's binding context.
/// </summary>
public abstract class BaseIconExtension<TEnum> : BindableObject, IMarkupExtension<BindingBase> where TEnum : struct, Enum
{
    public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(object), typeof(BaseIconExtension<TEnum>));

    /// <summary>The icon: a TEnum, or its name or number as text.</summary>
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public Color? IconColor { get; set; }
    public double IconSize { get; set; } = MauiIconsBuilder.DefaultIconSize;

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        var asText = (target?.TargetProperty as BindableProperty)?.ReturnType == typeof(string);
        if (target?.TargetObject is BindableObject element)
        {
            BindingContext = element.BindingContext;
            element.BindingContextChanged += (_, _) => BindingContext = element.BindingContext;
        }
        return new Binding(nameof(Icon), BindingMode.OneWay, new IconConverter(this, asText), source: this);
    }

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

    sealed class IconConverter(BaseIconExtension<TEnum> owner, bool asText) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is null) return null;
            var icon = value as Enum ?? (Enum)Enum.Parse(typeof(TEnum), value.ToString()!);
            return asText ? MauiIcon.Glyph(icon) : MauiIcon.ToImageSource(icon, owner.IconColor, owner.IconSize);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

/// <summary>C# markup: sets the icon as the button's image.</summary>
public static class MauiIconMarkupExtensions
{
    public static void Icon(this Button button, Enum icon) => button.ImageSource = MauiIcon.ToImageSource(icon, null, MauiIconsBuilder.DefaultIconSize);
}
