/*
 * A MAUI content view that shows a library item and its commands, taken in as two one-way bindable
 * properties; each property wrapper reads and writes through GetValue and SetValue, so bindings
 * and direct assignment share one stored value.
 */
using Bralarel.Client;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;

namespace Bralarel.App.Views;

internal partial class LibraryItemDisplay : ContentView
{
    public LibraryItemDisplay()
    {
        // Loads the XAML layout; named elements exist only after this call.
        InitializeComponent();
    }

    #region Bindable Properties

    public static readonly BindableProperty ItemProperty = BindableProperty.Create(
        nameof(Item),
        typeof(BaseItem),
        typeof(LibraryItemDisplay),
        default(BaseItem),
        BindingMode.OneWay,
        propertyChanged: ItemChanged);

    public BaseItem Item
    {
        get => (BaseItem)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    /// <summary>
    /// MAUI calls this only when the stored Item actually changes.
    /// </summary>
    private static void ItemChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    public static readonly BindableProperty CommandsProperty = BindableProperty.Create(
        nameof(Commands),
        typeof(List<Cloud.Dralenex.Shared.Maui.Models.DynamicCommand>),
        typeof(LibraryItemDisplay),
        default(List<Cloud.Dralenex.Shared.Maui.Models.DynamicCommand>),
        BindingMode.OneWay,
        propertyChanged: CommandsChanged);

    public List<Cloud.Dralenex.Shared.Maui.Models.DynamicCommand> Commands
    {
        get => (List<Cloud.Dralenex.Shared.Maui.Models.DynamicCommand>)GetValue(CommandsProperty);
        set => SetValue(CommandsProperty, value);
    }

    /// <summary>
    /// Editing the list in place does not call this; only assigning a different list does.
    /// </summary>
    private static void CommandsChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    #endregion Bindable Properties
}
