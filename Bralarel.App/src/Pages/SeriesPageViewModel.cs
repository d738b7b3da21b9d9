using Bralarel.App.Views;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MauiIcons.Material.Outlined;
using NLog;
using System.Collections.ObjectModel;
using Bralarel.App.Models;
using Bralarel.App.Services;

namespace Bralarel.App.Pages;

internal partial class SeriesPageViewModel : ObservableObject
{
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly IsWorkingService _isWorkingService;
    private readonly int _pageSize = 20;
    /// <summary>
    /// Keys of the read-status views offered in the filter box; only "not-read" starts checked, and
    /// the selected keys are joined and sent as readStatus.
    /// </summary>
    private static readonly List<string> _availableViews = ["not-read", "reading", "not-scraped", "potentially-misplaced", "missing-issues", "monitored", "not-monitored", "updated-today", "published"];
    private int _nextPageNumber = 0;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private readonly GlobalStateService _globalStateService;
    private readonly ComicLibraryClient _comicLibraryClient;
    private readonly IMessenger _messenger;

    [ObservableProperty]
    private ObservableCollection<BaseItem> _items = [];

    [ObservableProperty]
    private LibraryFilterBoxModel _filter = new(nameof(SeriesPageViewModel)) { Views = _availableViews.Select(o => new CheckBoxExtendedModel(o) { IsChecked = o == "not-read" }).ToList() };

    [ObservableProperty]
    private List<DynamicCommand> _commands;

    public SeriesPageViewModel(GlobalStateService globalStateService, IMessenger messenger, IsWorkingService isWorkingService)
    {
        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;
        _comicLibraryClient = new(_globalStateService.ServerUrl, new HttpClient())
        {
            ApiKey = _globalStateService.ApiKey
        };

        _messenger = messenger;
        // Update and Delete messages for a series come from this view model's own actions and from
        // any other sender on the same messenger, so all views of the list stay in step.
        _messenger.Register<ItemEventMessage<Series>>(this, (_, m) =>
        {
            _logger.Debug($"--> _messenger message received {m.EventType}");
            switch (m.EventType)
            {
                case ItemEventType.Update:
                    // Not awaited: the handler returns at once and the reload replaces or drops
                    // the row later on the main thread.
                    ReloadSingleItemAsync(m.Item).ConfigureAwait(false);
                    break;
                case ItemEventType.Delete:
                    // Removal relies on equality of the sent Series with the instance in Items.
                    Items.Remove(m.Item);
                    break;
            }
            _logger.Debug($"<-- _messenger message received {m.EventType}");
        });

        Commands =
        [
            new()
            {
                DisplayName = LocalizeHelper.Localize("actions.open"),
                Command = OpenIssuesPageCommand,
                Icon = MaterialOutlinedIcons.Edit,
                Color = KnownColors.Primary
            },
            new()
            {
                DisplayName = LocalizeHelper.Localize("actions.searchComicVine"),
                Command = SearchOnComicVineCommand,
                Icon = MaterialOutlinedIcons.Search,
                IsVisibleFunc = (item) => item is Series series && !series.BlackHole,
                Color = KnownColors.Secondary
            },
            new()
            {
                DisplayName = LocalizeHelper.Localize("actions.openOnComicVine"),
                Command = OpenOnComicVineCommand,
                Icon = MaterialOutlinedIcons.Link,
                IsVisibleFunc = (item) => item is Series series && !series.BlackHole && series.ComicVineId != null && series.ComicVineId != 0
            },
            new()
            {
                DisplayName = LocalizeHelper.Localize("actions.markAsRead"),
                Command = MarkAsReadCommand,
                Icon = MaterialOutlinedIcons.PlaylistAddCheck,
                IsVisibleFunc = (item) => item is Series series && !series.BlackHole && series.ProgressPercent < 0.99
            },
            new()
            {
                DisplayName = LocalizeHelper.Localize("actions.markAsNotRead"),
                Command = MarkAsNotReadCommand,
                Icon = MaterialOutlinedIcons.PlaylistRemove,
                IsVisibleFunc = (item) => item is Series series && !series.BlackHole && series.ProgressPercent >= 0.99
            },
            new()
            {
                DisplayName = LocalizeHelper.Localize("actions.remove"),
                Command = RemoveCommand,
                Icon = MaterialOutlinedIcons.Delete,
                IsVisibleFunc = (item) => item is Series series && !series.BlackHole,
                Color = KnownColors.Error
            },
        ];

        // The stored filter is merged before the first load so the initial page uses the saved
        // search and views instead of the defaults.
        LoadState();
        LoadItemsPage(true);
    }

    /// <summary>
    /// Loads a page of items from the comic library.
    /// </summary>
    /// <param name="reset">Indicates whether to reset the items collection and page number.</param>
    [RelayCommand]
    public void LoadItemsPage(bool reset = false)
    {
        // Fire-and-forget so the caller returns at once; exceptions from the background load are
        // not observed here, and the working scope inside covers the request.
        Task.Run(async () => await LoadItemsPageAsync(reset));
    }

    private async Task LoadItemsPageAsync(bool reset = false)
    {
        // One load at a time: a second request waits for the one under way, so it asks for the
        // next page, and a reset never meets the rows of an older load.
        await _loadLock.WaitAsync();
        try
        {
            // Reset the items collection and page number if requested
            if (reset)
            {
                // Clearing and zeroing the page counter must happen together, otherwise the next
                // request skips pages or appends to stale rows.
                await MainThread.InvokeOnMainThreadAsync(Items.Clear);
                _nextPageNumber = 0;
            }

            using var ws = _isWorkingService.GetWorkingScope(null);
            // Retrieve the page of comic items from the comic library
            var result = await TaskHelper.RetryAndSwallowException(
                _comicLibraryClient.ContainerItemsListAsync(
                    _nextPageNumber,
                    _pageSize,
                    search: Filter.Text,
                    readStatus: Filter.JoinedSelectedViews
                    ), "messages.errorWhileLoadingItems");

            // A null result means the call failed after retries and the error was already reported;
            // the page counter is left unchanged so the same page is requested again.
            if (result == null) return;

            // Increment the page number for the next load
            _nextPageNumber += 1;

            // Add the retrieved comic items to the items collection, on the main thread that the
            // list binds from
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var series in result.CurrentPage)
                {
                    Items.Add(series);
                }
            });

            // Initials are rebuilt on the main thread because the filter box binds to them; they are
            // replaced, not merged, on every page load.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Apply the filter with the retrieved initials
                Filter.Initials.Clear();
                foreach (var initial in result.Initials) Filter.Initials.Add(initial);
            });
        }
        finally
        {
            _loadLock.Release();
        }

        return;
    }

    /// <summary>
    /// Reloads the comic items by resetting the page and loading the page of items.
    /// </summary>
    [RelayCommand]
    public void Reload()
    {
        Task.Run(ReloadAsync);
    }

    private async Task ReloadAsync()
    {
        await LoadItemsPageAsync(true);
    }

    /// <summary>
    /// Applies the filter based on the selected options in the filter box and saves it to the storage.
    /// </summary>
    [RelayCommand]
    public void FilterChanged()
    {
        // Saved before reloading so the stored filter matches what is shown, and LoadState
        // restores it on the next construction.
        Filter.SaveToStorage();
        LoadItemsPage(true);
    }

    /// <summary>
    /// Opens the issue reader with the first unread ordered issue of a comic series.
    /// </summary>
    /// <param name="series">The comic series item to retrieve the issue from.</param>
    [RelayCommand]
    public void OpenFirstNotReadIssue(Series series)
    {
        Task.Run(async () => await OpenFirstNotReadIssueAsync(series));
    }

    private async Task OpenFirstNotReadIssueAsync(Series series)
    {
        using var ws = _isWorkingService.GetWorkingScope(null);
        var result = await TaskHelper.RetryAndSwallowException(
            _comicLibraryClient.ContentItemsListAsync(
                0,
                1,
                views: "not-read",
                seriesId: series.Id), "messages.errorWhileLoadingItems");

        if (result == null) return;

        // The request asks for one item, so at most one issue is ordered here; the ordering only
        // matters if the server returns more, and issues at full progress are skipped even if
        // returned.
        var issue = result.CurrentPage.OrderBy(o => o.Volume).ThenBy(o => o.Number).FirstOrDefault(o => o.ProgressPercent < 1);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (issue != null)
            {
                await Shell.Current.GoToAsync("comicviewer", animate: true, new Dictionary<string, object>
                {
                    ["series"] = series,
                    ["issue"] = issue
                });
            }
            else
            {
                await NotificationHelper.ShowToast("messages.noUnreadIssueInSeries");
            }
        });
    }

    /// <summary>
    /// Opens the issues page of a comic series.
    /// </summary>
    /// <param name="series">The comic series item whose issues are shown.</param>
    [RelayCommand]
    public static void OpenIssuesPage(Series series)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("issues", true, new ShellNavigationQueryParameters() { { "series", series } });
        });
    }

    /// <summary>
    /// Removes a comic item.
    /// </summary>
    /// <param name="series">The comic series item to be removed.</param>
    [RelayCommand]
    public void Remove(Series series)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (await NotificationHelper.ShowAcceptDeclineDialog("ui.pleaseConfirm", "messages.doYouConfirmRemovalSimple", "ui.yes", "ui.no"))
            {
                if (await TaskHelper.RetryAndSwallowException(_comicLibraryClient.ContainerItemRemoveAsync(series.Id), "messages.errorWhileRemovingItem"))
                {
                    // Removal from Items goes through the Delete message, so every registered
                    // listener, including this one, drops the row.
                    _messenger.Send(new ItemEventMessage<Series>(series, ItemEventType.Delete));
                }
            }
        });
    }

    /// <summary>
    /// Opens a search page to search for a series on Comic Vine.
    /// </summary>
    /// <param name="series">The comic series item.</param>
    [RelayCommand]
    public static void SearchOnComicVine(Series series)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("searchoncomicvine", true, new Dictionary<string, object>
            {
                ["searchText"] = series.Title,
                ["series"] = series
            });
        });
    }

    /// <summary>
    /// Opens a series on Comic Vine.
    /// </summary>
    /// <param name="series">The comic series item.</param>
    [RelayCommand]
    public static void OpenOnComicVine(Series series)
    {
        // Built before dispatching so a malformed ComicVinePageUrl throws in the caller rather
        // than inside the main-thread callback; the command is shown only when ComicVineId is set
        // and nonzero.
        var url = new Uri(series.ComicVinePageUrl);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await TaskHelper.SwallowException(
                Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred),
                "messages.errorWhileOpeningBrowser");
        });
    }

    /// <summary>
    /// Reloads a single comic item based on its ID and updates the items collection.
    /// </summary>
    /// <param name="series">The comic series item to be reloaded.</param>
    [RelayCommand]
    public void ReloadSingleItem(Series series)
    {
        Task.Run(async () => await ReloadSingleItemAsync(series));
    }

    private async Task ReloadSingleItemAsync(Series series)
    {
        _logger.Debug($"--> ReloadSingleItem");
        // Queries the single series with the current search and views, so a series that no longer
        // matches the filter comes back as an empty page.
        var result = await TaskHelper.RetryAndSwallowException(
            _comicLibraryClient.ContainerItemsListAsync(
                0,
                1,
                search: Filter.Text,
                readStatus: Filter.JoinedSelectedViews,
                id: series.Id
                ), "messages.errorWhileLoadingItems");

        if (result != null)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _logger.Trace($"--> ReloadSingleItem apply result");
                _logger.Trace($"series.Id == {series.Id}");
                var i = IListHelper.FindIndex(Items, o => o.Id == series.Id);
                _logger.Trace($"i == {i}");
                // A series not present in Items is ignored rather than inserted, so updates to
                // rows outside the loaded pages never add rows.
                if (i > -1)
                {
                    // An empty page means the series now falls outside the filter, for example
                    // after being marked read while only "not-read" is selected, so its row is
                    // dropped.
                    if (result.CurrentPage.Count == 0)
                    {
                        Items.RemoveAt(i);
                        _logger.Trace($"Item removed");
                    }
                    else
                    {
                        // The row is replaced instead of mutated so the collection raises a change
                        // notification and the list redraws it.
                        Items[i] = result.CurrentPage[0];
                        _logger.Trace($"Item updated");
                    }
                }
                _logger.Trace($"<-- ReloadSingleItem apply result");
            });
        }
        _logger.Debug($"<-- ReloadSingleItem");
    }

    /// <summary>
    /// Marks a series object as read.
    /// </summary>
    /// <param name="series">The series object to mark as read.</param>
    [RelayCommand]
    public void MarkAsRead(Series series)
    {
        Task.Run(async () => await MarkAs(series, true));
    }

    /// <summary>
    /// Marks a series object as not read.
    /// </summary>
    /// <param name="series">The series object to mark as not read.</param>
    [RelayCommand]
    public void MarkAsNotRead(Series series)
    {
        Task.Run(async () => await MarkAs(series, false));
    }

    /// <summary>
    /// Marks a series object as read or not read based on the specified boolean value.
    /// </summary>
    /// <param name="series">The series object to mark as read or not read.</param>
    /// <param name="read">A boolean value indicating whether the series object should be marked as read or not read.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task MarkAs(Series series, bool read)
    {
        // The Update message is sent only on success; it reaches this view model's own handler,
        // which reloads the row.
        if (await TaskHelper.RetryAndSwallowException(_comicLibraryClient.ContainerItemMarkAsAsync(series.Id, read), "messages.errorWhileMarkingItem"))
        {
            _messenger.Send(new ItemEventMessage<Series>(series, ItemEventType.Update));
        }
    }

    /// <summary>
    /// Handles the event when the remaining items threshold is reached.
    /// </summary>
    [RelayCommand]
    public void RemainingItemsThresholdReached()
    {
        // Appends the next page without reset; two overlapping calls can both read the same page
        // number, since _nextPageNumber is not guarded.
        Task.Run(async () => await LoadItemsPageAsync());
    }

    private void LoadState()
    {
        Filter.MergeFromStorage();
    }
}
