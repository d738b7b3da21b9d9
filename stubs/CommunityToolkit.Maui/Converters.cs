// Stands in for CommunityToolkit.Maui's converters (namespace CommunityToolkit.Maui.Converters):
// the ones the app uses, usable in code and as XAML markup extensions.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

public abstract class BaseConverter : IValueConverter, IMarkupExtension
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    /// <summary>
    /// Every converter here throws on ConvertBack, including InvertedBoolConverter, which in the
    /// toolkit converts back by inverting again.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    public object ProvideValue(IServiceProvider serviceProvider) => this;
}

public class IsNullConverter : BaseConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is null;
}

public class IsNotNullConverter : BaseConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;
}

public class InvertedBoolConverter : BaseConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>Compares the value with ComparingValue and yields TrueObject or FalseObject.</summary>
public class CompareConverter : BaseConverter
{
    /// <summary>
    /// Only two of the toolkit's comparison operators exist here; its version also has Equal,
    /// NotEqual, Smaller and Greater.
    /// </summary>
    public enum OperatorType { SmallerOrEqual, GreaterOrEqual }

    public IComparable? ComparingValue { get; set; }
    public OperatorType ComparisonOperator { get; set; }
    public object? TrueObject { get; set; }
    public object? FalseObject { get; set; }

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IComparable comparable) return FalseObject;
        var result = comparable.CompareTo(ComparingValue);
        return (ComparisonOperator == OperatorType.SmallerOrEqual ? result <= 0 : result >= 0) ? TrueObject : FalseObject;
    }
}
