/*
 * View that shows a single library statistics item, which is supplied by binding.
 */
using Bralarel.Client;
using Maui.BindableProperty.Generator.Core;

namespace Bralarel.App.Views;

internal partial class LibraryStatisticsDisplay : ContentView
{
    /// <summary>
    /// Generates a bindable property for this field; one-way mode pushes changes only from the
    /// source into the view.
    /// </summary>
    [AutoBindable(DefaultBindingMode = "OneWay")]
    private BaseItemLibraryStatistics _item;
}
