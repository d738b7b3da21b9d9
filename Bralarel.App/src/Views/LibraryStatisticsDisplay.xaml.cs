/*
 * Builds the view by loading its XAML layout at construction.
 */
using CommunityToolkit.Maui.Converters;

namespace Bralarel.App.Views;

internal partial class LibraryStatisticsDisplay
{
    public LibraryStatisticsDisplay()
    {
        // Must run before any XAML-named element is touched.
        InitializeComponent();
    }
}
