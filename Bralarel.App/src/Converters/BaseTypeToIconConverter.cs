/*
 * Picks a Material outlined icon for a BaseTypes value, using the binding's string parameter to
 * choose the icon set. With "display", each of the three types gets its own icon. With "action",
 * both item types share the add icon and web pages get a separate one. Any other parameter, a
 * value that is not a BaseTypes, or an unlisted type yields null.
 */
using System.Globalization;
using Bralarel.Client;
using MauiIcons.Material.Outlined;

namespace Bralarel.App.Converters;

[AcceptEmptyServiceProvider]
internal class BaseTypeToIconConverter : IValueConverter
{
    private const MaterialOutlinedIcons ActionItemsIcon = (MaterialOutlinedIcons)131;
    private const MaterialOutlinedIcons DisplayItemsIcon = (MaterialOutlinedIcons)1228;
    private const MaterialOutlinedIcons WebPageIcon = (MaterialOutlinedIcons)206;
    private const MaterialOutlinedIcons AddItemIcon = (MaterialOutlinedIcons)761;
    private const MaterialOutlinedIcons WebPageActionIcon = (MaterialOutlinedIcons)1508;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not BaseTypes dataType)
        {
            return null;
        }

        // The cast throws for a non-string parameter, while a null parameter reaches the default
        // arm and returns null.
        var toolbarItemType = (string)parameter;

        return toolbarItemType switch
        {
            "display" => dataType switch
            {
                BaseTypes.ActionItems => ActionItemsIcon,
                BaseTypes.DisplayItems => DisplayItemsIcon,
                BaseTypes.WebPage => WebPageIcon,
                _ => null
            },
            "action" => dataType switch
            {
                BaseTypes.ActionItems => AddItemIcon,
                BaseTypes.DisplayItems => AddItemIcon,
                BaseTypes.WebPage => WebPageActionIcon,
                _ => null
            },
            _ => null
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => (bool)value ? 1 : 0;
}
