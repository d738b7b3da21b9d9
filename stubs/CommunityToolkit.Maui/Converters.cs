// Stands in for CommunityToolkit.Maui's converters (namespace CommunityToolkit.Maui.Converters):
// the ones the app uses, usable in code and as XAML markup extensions.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

public abstract class BaseConverter : IValueConverter, IMarkupExtension<IValueConverter>
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    public virtual object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    public IValueConverter ProvideValue(IServiceProvider serviceProvider) => this;
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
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
    public override object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>Compares the value with ComparingValue and yields TrueObject or FalseObject.</summary>
public class CompareConverter : BaseConverter
{
    public enum OperatorType { NotEqual, Smaller, SmallerOrEqual, Equal, Greater, GreaterOrEqual }

    public IComparable? ComparingValue { get; set; }
    public OperatorType ComparisonOperator { get; set; }
    public object? TrueObject { get; set; }
    public object? FalseObject { get; set; }

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IComparable comparable) return FalseObject;
        var result = comparable.CompareTo(ComparingValue);
        var isTrue = ComparisonOperator switch
        {
            OperatorType.NotEqual => result != 0,
            OperatorType.Smaller => result < 0,
            OperatorType.SmallerOrEqual => result <= 0,
            OperatorType.Equal => result == 0,
            OperatorType.Greater => result > 0,
            _ => result >= 0,
        };
        return isTrue ? TrueObject : FalseObject;
    }
}
