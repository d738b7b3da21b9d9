/*
 * Reusable view listing library statistics; its items and commands become bindable properties
 * generated from the annotated private fields, and scrolling near the list's end forwards to a
 * bound paging command.
 */
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Models;
using Maui.BindableProperty.Generator.Core;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Bralarel.App.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
internal partial class LibraryStatisticsList : ContentView
{
    public int RemainingItemsThreshold { get; set; }

    public LibraryStatisticsList()
    {
        InitializeComponent();
    }

    private void CollectionView_RemainingItemsThresholdReached(object sender, EventArgs e)
    {
        // Passes this view itself as the command parameter, not the event sender.
        RemainingItemsThresholdReachedCommand.Execute(this);
    }

    [AutoBindable]
    private ObservableCollection<BaseItemLibraryStatistics> _items;

    [AutoBindable]
    private ICommand _remainingItemsThresholdReachedCommand;

    [AutoBindable]
    private ICommand _reloadItemsCommand;

    [AutoBindable]
    private List<DynamicCommand> _commands;
}
