/*
 * Backs a page that lists the issues of one series: it fetches them from the library server in
 * pages, keeps them in a bindable collection and offers per-row actions. Setting Series or
 * changing the filter resets paging and reloads, while reaching the end of the list asks for the
 * next page; a semaphore keeps these loads one at a time. Row actions call the server and, on
 * success, send ItemEventMessage notices. The view model listens for its own Issue messages, so an
 * update reloads that one row and a delete drops it from the list. The Series update message is
 * not handled here.
 */
using System.Collections.ObjectModel;
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.App.Views;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using MauiIcons.Material.Outlined;
using NLog;

namespace Bralarel.App.Pages;

internal partial class IssuesPageViewModel : ObservableObject
{
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Sent as take on every page request.
    /// </summary>
    private readonly int _pageSize = 100;
    /// <summary>
    /// Page counter sent as skip. A reset sets it to 0, and it goes up only after a load that
    /// returns a result, so a failed load asks for the same page again. Example: reset gives 0, a
    /// successful load makes it 1, and the next threshold load sends skip 1.
    /// </summary>
    private int _nextPageNumber;
    /// <summary>
    /// Single-slot lock that guards _nextPageNumber and the rebuild of Items in LoadItemsPageAsync.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    
    [ObservableProperty]
    private ObservableCollection<BaseItem> _items = [];
    
    [ObservableProperty]
    private List<DynamicCommand> _commands;
    
    private Series _series;
    public Series Series
    {
        get => _series;
        set
        {
            // Series are compared by Id, so assigning a series with the same Id (or null over
            // null) raises nothing and starts no reload. A different series raises the change and
            // then starts a reset load.
            if (_series?.Id == value?.Id) return; 
            _series = value;
            OnPropertyChanged();
            
            LoadItemsPage(true);
        }
    }
    
    /// <summary>
    /// The filter starts with only "not-read" checked, until LoadState merges the stored choice.
    /// The static _availableViews is set when the type is loaded, so it is ready here even though
    /// it is declared below.
    /// </summary>
    [ObservableProperty]
    private LibraryFilterBoxModel _filter = new LibraryFilterBoxModel(nameof(IssuesPageViewModel))
    {
        Views = _availableViews.Select(o => new CheckBoxExtendedModel(o) { IsChecked = o == "not-read" }).ToList(),
        ShowInitials = false,
        ShowText = false
    };

    private static readonly List<string> _availableViews = ["not-read", "reading", "potentially-misplaced", "updated-today"];

    private readonly GlobalStateService _globalStateService;
    private readonly ComicLibraryClient _comicLibraryClient;
    private readonly IMessenger _messenger;
    private readonly IsWorkingService _isWorkingService;
    
    public IssuesPageViewModel(GlobalStateService globalStateService,
        IMessenger messenger,
        IsWorkingService isWorkingService)
    {
        _globalStateService = globalStateService;
        
        _isWorkingService = isWorkingService;
        var httpClient = new HttpClient();
        
        // The server URL and API key are read once, here, so later changes to the global state do
        // not reach this client.
        _comicLibraryClient = new ComicLibraryClient(_globalStateService.ServerUrl, httpClient)
        {
            ApiKey = _globalStateService.ApiKey
        };
        
        _messenger = messenger;
        // The handler runs on the thread that called Send. Messages sent by this class's own
        // actions also land here. An update reloads the row without awaiting it, and a delete
        // removes m.Item only if it matches an entry already in Items.
        _messenger.Register<ItemEventMessage<Issue>>(this, (_, m) =>
        {
            _logger.Debug($"--> _messenger message received {m.EventType}");
            switch (m.EventType)
            {
                case ItemEventType.Update:
                    ReloadSingleItemAsync(m.Item).ConfigureAwait(false);
                    break;
                
                case ItemEventType.Delete:
                    Items.Remove(m.Item);
                    break;
            }
            _logger.Debug($"<-- _messenger message received {m.EventType}");
        });
        
        // Row actions. Mark-as-read and mark-as-not-read split at ProgressPercent 0.99, so for a
        // series that is not a BlackHole exactly one of them shows, and neither shows when it is.
        // Reorganise shows only for misplaced issues, and Open and Remove always show.
        Commands =
        [
            new DynamicCommand()
            {
                DisplayName = LocalizeHelper.Localize("actions.open"),
                Command = OpenIssueCommand,
                Icon = MaterialOutlinedIcons.KeyboardArrowRight,
                Color = KnownColors.Primary,
            },
            new DynamicCommand()
            {
                DisplayName = LocalizeHelper.Localize("actions.markAsRead"),
                Command = MarkAsReadCommand,
                Icon = MaterialOutlinedIcons.AddTask,
                IsVisibleFunc = item => item is Issue issue && Series.BlackHole == false && issue.ProgressPercent < 0.99,
            },
            new DynamicCommand()
            {
                DisplayName = LocalizeHelper.Localize("actions.markAsNotRead"),
                Command = MarkAsNotReadCommand,
                Icon = MaterialOutlinedIcons.Close,
                IsVisibleFunc = item => item is Issue issue && Series.BlackHole == false && issue.ProgressPercent >= 0.99,
            },
            new DynamicCommand()
            {
                DisplayNameFunc = item =>
                {
                    if (item is Issue issue)
                    {
                        var message = LocalizeHelper.Localize("ui.suggestedAction");
                        
                        // Example: ReorgMode "RENAME" with ProposedFileName "a.cbz" adds ":
                        // <renameFile> 'a.cbz'" to the localized prefix. Any other mode leaves
                        // only the prefix.
                        switch (issue.ReorgMode)
                        {
                            case "CREATENEWSERIES":
                                message += $": {LocalizeHelper.Localize("ui.moveToNewSeries")} '{issue.ProposedSeriesTitle}' {LocalizeHelper.Localize("ui.as")} {issue.ProposedFileName}";
                                break;
                            case "MOVETOEXISTINGSERIES":
                                message += $": {LocalizeHelper.Localize("ui.moveToExistingSeries")} '{issue.ProposedSeriesTitle}' {LocalizeHelper.Localize("ui.as")} {issue.ProposedFileName}";
                                break;
                            case "RENAME":
                                message += $": {LocalizeHelper.Localize("ui.renameFile")} '{issue.ProposedFileName}'";
                                break;
                        }

                        return message;
                    }

                    return string.Empty;
                },
                Command = ReorgCommand,
                Icon = MaterialOutlinedIcons.Autorenew,
                IsVisibleFunc = item => item is Issue issue && issue.PotentiallyMisplaced,
                ShowDisplayNameAsStatusMessage = true,
                Color = KnownColors.Warning
            },
            new DynamicCommand()
            {
                DisplayName = LocalizeHelper.Localize("actions.remove"),
                Command = RemoveCommand,
                Icon = MaterialOutlinedIcons.Delete,
                Color = KnownColors.Danger
            },
        ];
        // The stored filter is merged on a pool thread, so the constructor does not wait for it.
        Task.Run(LoadState);
    }

    private void LoadState()
    {
        Filter.MergeFromStorage();
    }
    
    partial void OnItemsChanged(ObservableCollection<BaseItem> value)
    {
        _logger.Trace($"IssuesPageViewModel.OnItemsChanged --> Items.Count = {Items.Count}");
    }
    
    [RelayCommand]
    public void LoadItemsPage(bool reset = false)
    {
        // Runs on a pool thread, so the caller returns before the load has finished.
        Task.Run(async () => await LoadItemsPageAsync(reset));
    }

    private async Task LoadItemsPageAsync(bool reset = false)
    {
        // One load at a time: a second request waits for the one under way, so it asks for the
        // next page, and a reset never meets the rows of an older load.
        await _loadLock.WaitAsync();
        try
        {
            if (reset)
            {
                _nextPageNumber = 0;
            }

            // The filter text, the joined view names and the series Id are read at request time,
            // so the latest filter applies.
            var loadTask = _comicLibraryClient.ContentItemsListAsync(skip: _nextPageNumber, take: _pageSize, text: Filter.Text, views: Filter.JoinedSelectedViews, seriesId: Series.Id);

            // A null result means the retry helper swallowed an error, so the counter stays where
            // it is.
            if (await ProcessLoadItems(loadTask, reset) is not null)
            {
                _nextPageNumber++;
            }
        }
        finally
        {
            _loadLock.Release();
        }
    }
    
    [RelayCommand]
    public void Reload()
    {
        Task.Run(ReloadAsync);
    }

    private async Task ReloadAsync()
    {
        await LoadItemsPageAsync(true);
    }

    private async Task<IssuePageable?> ProcessLoadItems(Task<IssuePageable> loadTask, bool reset = false)
    {
        // The working indicator stays on until the rows have been added, because the scope is
        // disposed only when this method returns.
        using var ws = _isWorkingService.GetWorkingScope();
        
        var result = await TaskHelper.RetryAndSwallowException(loadTask, "messages.errorWhileLoadingItems");
        if (result is not null)
        {
            // The list is changed on the main thread that it binds from.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // On a reset the old rows are cleared just before page 0 is added, in the same
                // main-thread action.
                if (reset)
                {
                    Items.Clear();
                }

                foreach (var issue in result.CurrentPage)
                {
                    // Example: Number 12 with Title "Dawn" becomes "#12 Dawn".
                    // ReloadSingleItemAsync uses the same format, so keep the two in step.
                    issue.Title = $"#{issue.Number} {issue.Title}";
                    Items.Add(issue);
                }
            });
        }

        return result;
    }
    
    #region Item Actions
    [RelayCommand]
    public void FilterChanged()
    {
        // The filter is saved before the reload, so the new choice persists even if the load
        // fails.
        Filter.SaveToStorage();
        LoadItemsPage(true);
    }
    
    [RelayCommand]
    public void OpenIssue(Issue? issue)
    {
        if (issue != null)
        {
            // Opens the "comicviewer" route with the current series and the chosen issue as
            // parameters. A null issue does nothing.
            MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync("comicviewer", true,
                new Dictionary<string, object>
                {
                    { "series", Series },
                    { "issue", issue }
                }
            ));
        }
    }

    [RelayCommand]
    public void Remove(Issue? issue)
    {
        // The dialog runs on the main thread. Only after the user confirms and the server call
        // succeeds is the Delete message sent, and this class's own handler then takes the row out
        // of the list.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (await NotificationHelper.ShowAcceptDeclineDialog("ui.pleaseConfirm", "messages.doYouConfirmRemovalSimple", "ui.yes", "ui.no"))
            {
                if (await TaskHelper.RetryAndSwallowException(_comicLibraryClient.ContentItemRemoveAsync(issue.Id), "messages.errorWhileRemovingItem"))
                {
                    _messenger.Send(new ItemEventMessage<Issue>(issue, ItemEventType.Delete));
                    _messenger.Send(new ItemEventMessage<Series>(Series, ItemEventType.Update));
                }
            }
        });
    }
    
    [RelayCommand]
    public void MarkAsRead(Issue? issue)
    {
        Task.Run(async () =>
        {
            await MarkAsReadAsync(issue);
        });
    }
    
    private async Task MarkAsReadAsync(Issue? issue)
    {
        await MarkAs(issue, true);
    }
    
    [RelayCommand]
    public void MarkAsNotRead(Issue? issue)
    {
        Task.Run(async () =>
        {
            await MarkAsNotReadAsync(issue);
        });
    }
    
    private async Task MarkAsNotReadAsync(Issue? issue)
    {
        await MarkAs(issue, false);
    }
    
    private async Task MarkAs(Issue? issue, bool read)
    {
        // On success the Issue update makes this view model reload the row, which can drop it.
        // Example: an issue marked read while only "not-read" is checked no longer matches the
        // filter.
        if (await TaskHelper.RetryAndSwallowException(_comicLibraryClient.ContentItemMarkAsAsync(issue.Id, read), "messages.errorWhileMarkingItem"))
        {
            _messenger.Send(new ItemEventMessage<Issue>(issue, ItemEventType.Update));
            _messenger.Send(new ItemEventMessage<Series>(Series, ItemEventType.Update));
        }
    }
    
    [RelayCommand]
    public void Reorg(Issue? issue)
    {
        Task.Run(async () =>
        {
            await ReorgAsync(issue);
        });
    }

    private async Task ReorgAsync(Issue? issue)
    {
        _logger.Debug($"--> Reorg");
        // Same pattern as MarkAs: the server call first, then an update for the issue and for its
        // series.
        if (await TaskHelper.RetryAndSwallowException(_comicLibraryClient.ContentItemReorgAsync(issue.Id), "messages.errorWhileReorgnanizing"))
        {
            _logger.Trace($"--> Reorg send messages");
            _messenger.Send(new ItemEventMessage<Issue>(issue, ItemEventType.Update));
            _messenger.Send(new ItemEventMessage<Series>(Series, ItemEventType.Update));
            _logger.Trace($"<-- Reorg send messages");
        }
        _logger.Debug($"<-- Reorg");
    }
    #endregion

    [RelayCommand]
    public void ReloadSingleItem(Issue? issue)
    {
        Task.Run(async () =>
        {
            await ReloadSingleItemAsync(issue);
        });
    }

    private async Task ReloadSingleItemAsync(Issue? issue)
    {
        _logger.Debug($"--> ReloadSingleItem");
        // Asks for just this one issue, under the current filter and series. An empty page
        // therefore means the issue no longer matches the filter.
        var loadTask = _comicLibraryClient.ContentItemsListAsync(skip: 0, take: 1, text: Filter.Text, views: Filter.JoinedSelectedViews, id: issue.Id, seriesId: Series.Id);
        var result = await TaskHelper.RetryAndSwallowException(loadTask, "messages.errorWhileLoadingItems");
        if (result != null)
        {
            _logger.Trace($"--> ReloadSingleItem apply result");
            _logger.Trace($"issue.Id == {issue.Id}");
            // -1 means the issue is not listed, and the result is then ignored.
            int i = Items.FindIndex(o => o.Id == issue.Id);
            _logger.Trace($"i == {i}");
            if (i > -1)
            {
                if (result.CurrentPage.Count == 0)
                {
                    Items.RemoveAt(i);
                    _logger.Trace("Item removed");
                }
                else
                {
                    // The reloaded row replaces the old one at the same index, so its position in
                    // the list is kept.
                    issue = result.CurrentPage[0];
                    issue.Title = $"#{issue.Number} {issue.Title}";
                    Items[i] = issue;
                    _logger.Trace("Item updated");
                }
            }
            _logger.Trace($"<-- ReloadSingleItem apply result");
        }
        _logger.Debug($"<-- ReloadSingleItem");
    }
    
    #region Messages
    [RelayCommand]
    public void RemainingItemsThresholdReached()
    {
        // No reset here, so the load continues from _nextPageNumber, and it waits on the lock if
        // another load is under way.
        Task.Run(async () => await LoadItemsPageAsync());
    }
    #endregion
}
