/*
 * Shows library items and turns the collection view's remaining-items-threshold event into a
 * debounced reactive stream that runs the bound load-more command and action. AutoBindable fields
 * become bindable properties that the subscription reads.
 */
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Models;
using Maui.BindableProperty.Generator.Core;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;

namespace Bralarel.App.Views;

internal partial class LibraryItemsList : ContentView
{
    public int RemainingItemsThreshold { get; set; }
    [AutoBindable]
    private ObservableCollection<BaseItem> _items;
    [AutoBindable]
    private ICommand _remainingItemsThresholdReachedCommand;
    [AutoBindable]
    private Action _remainingItemsThresholdReachedAction;
    [AutoBindable]
    private ICommand _reloadItemsCommand;
    [AutoBindable]
    private List<DynamicCommand> _commands;
    public BehaviorSubject<bool> _remainingItemsThresholdReachedSubject { get; } = new BehaviorSubject<bool>(false);
    private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    public LibraryItemsList()
	{
		InitializeComponent();

        // Skip(1) drops the false that the BehaviorSubject replays on subscribe; Throttle fires
        // only after 100 ms with no new events, so a burst of threshold hits yields one call.
        _remainingItemsThresholdReachedSubject
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(100))
            .Subscribe(_ => 
        {
            _logger.Trace("_remainingItemsThresholdReachedSubject");

            // Either may be unset; each one that is set runs, command first.
            RemainingItemsThresholdReachedCommand?.Execute(null);
            RemainingItemsThresholdReachedAction?.Invoke();
        });
    }

    public void CollectionView_RemainingItemsThresholdReached(object sender, EventArgs e)
    {
        _logger.Trace("CollectionView_RemainingItemsThresholdReached");
        // The value is ignored; each push only restarts the 100 ms window.
        _remainingItemsThresholdReachedSubject.OnNext(true);
    }
}
