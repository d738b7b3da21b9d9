/*
 * Multi-binding converters that fold the bound values into one bool. They are one-way only:
 * ConvertBack throws NotSupportedException.
 */
using System.Globalization;

namespace Cloud.Dralenex.Shared.Maui.Converters;

/// <summary>True when every value is true.</summary>
public class AndConverter : IMultiValueConverter
{
    /// <summary>
    /// Only a boxed true counts, so null or the string "True" makes the result false; an empty
    /// array gives true.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.All(o => o is true);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True when any value is true.</summary>
public class OrConverter : IMultiValueConverter
{
    /// <summary>
    /// Only a boxed true counts; an empty array gives false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.Any(o => o is true);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True when all values equal the first.</summary>
public class AreEqualConverter : IMultiValueConverter
{
    /// <summary>
    /// Equals compares each value, the first included, with the first, so boxed 1 and 1 match but
    /// an int 1 and a long 1 do not. Zero or one value gives true.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.All(o => Equals(o, values.FirstOrDefault()));

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True when some value differs from the first.</summary>
public class AreNotEqualConverter : IMultiValueConverter
{
    /// <summary>
    /// Exactly the negation of AreEqualConverter, so zero or one value gives false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => !values.All(o => Equals(o, values.FirstOrDefault()));

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
