/*
 * Drives a comic reader page: it holds the current series and issue, turns the issue's saved
 * progress into a starting page, and moves between pages by loading page images through a shared
 * remote cache. Page changes run on background tasks. A page beyond the recorded progress writes
 * the new progress to the server and broadcasts an update message. Other commands load the next
 * unread issue of the series, remove the series after confirmation, clear caches and navigate back
 * through Shell. The NextIssue and RemoveSeries commands dereference CurrentSeries, so it must be
 * set before they run.
 */
using System.Linq;
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;

namespace Bralarel.App.Pages;

internal partial class ComicViewerPageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;
    private readonly ComicLibraryClient _comicLibraryClient;
    private readonly HttpClient _httpClient = new HttpClient();
    private readonly Cloud.Dralenex.Shared.Maui.Services.RemoteResourceCacheService _remoteResourceCacheService;
    private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;
    private readonly Cloud.Dralenex.Shared.Maui.Services.IsWorkingService _isWorkingService;

    public ComicViewerPageViewModel(GlobalStateService globalStateService, Cloud.Dralenex.Shared.Maui.Services.RemoteResourceCacheService remoteResourceCacheService, CommunityToolkit.Mvvm.Messaging.IMessenger messenger, Cloud.Dralenex.Shared.Maui.Services.IsWorkingService isWorkingService
    )
    {
        _remoteResourceCacheService = remoteResourceCacheService;
        _globalStateService = globalStateService;
        _messenger = messenger;
        _isWorkingService = isWorkingService;
        // Server URL and API key are read once here, when the view model is built.
        _comicLibraryClient = new ComicLibraryClient(_globalStateService.ServerUrl, _httpClient)
        {
            ApiKey = _globalStateService.ApiKey
        };
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PageTitle))]
    public partial Series? CurrentSeries { get; set; }

    private Issue? _currentIssue;

    /// <summary>
    /// Setting this starts the first page load, so it must only be given a non-null issue.
    /// </summary>
    public Issue? CurrentIssue
    {
        get => _currentIssue;
        set
        {
            _currentIssue = value;
            // Progress is treated as a 1-based count of pages read, so the index is Progress minus
            // one, clamped at zero: Progress 5 gives index 4 (page 5), and Progress 0 gives index
            // 0.
            int indexOfCurrentPage = Math.Max((int)value!.Progress - 1, 0);
            CurrentPageIndex = indexOfCurrentPage;
            CurrentPageNumber = indexOfCurrentPage + 1;
            OnPropertyChanged(nameof(PageTitle));
            // One entry per page, numbered from 1: Length 3 gives [1, 2, 3].
            PageNumbers = Enumerable.Range(1, (int)value.Length).ToList();
            // GoToPage sets the index and number again, then downloads the page and its
            // neighbours.
            GoToPage(indexOfCurrentPage);
            OnPropertyChanged(nameof(CurrentIssue));
        }
    }

    /// <summary>
    /// PageTitle and PageNumberOfTotal are computed, so change notifications for them are raised by
    /// hand wherever their inputs change.
    /// </summary>
    public string? PageTitle => $"{CurrentSeries?.Title} #{CurrentIssue?.Number}";
    public string PageNumberOfTotal => $"{CurrentPageNumber}/{CurrentIssue?.Length}";
    [ObservableProperty] public partial List<int> PageNumbers { get; set; } = [];
    [ObservableProperty] public partial int CurrentPageIndex { get; set; } = 0;

    [ObservableProperty]
    public partial int CurrentPageNumber { get; set; } = 1;

    [ObservableProperty]
    public partial string? CurrentPageUrl { get; set; }

    [ObservableProperty]
    public partial bool CurrentPageIsLast { get; set; }

    [RelayCommand]
    public void NextPage()
    {
        GoToPage(CurrentPageIndex + 1);
    }

    [RelayCommand]
    public void PreviousPage()
    {
        GoToPage(CurrentPageIndex - 1);
    }

    [RelayCommand]
    public void SelectPage()
    {
        // CurrentPageNumber can be changed from outside before this command runs; it only
        // navigates when that number no longer matches the shown index.
        if (CurrentPageNumber - 1 != CurrentPageIndex)
        {
            GoToPage(CurrentPageNumber - 1);
        }
    }

    [RelayCommand]
    public void GoToPage(int pageIndex)
    {
        // The command returns at once and the page load continues on a thread-pool task.
        Task.Run(async () => await GoToPageAsync(pageIndex));
    }

    private async Task GoToPageAsync(int pageIndex)
    {
        // Out-of-range indices are ignored, so with Length 20, NextPage on index 19 asks for 20
        // and nothing changes, and PreviousPage on index 0 does nothing.
        if (CurrentIssue != null && pageIndex >= 0 && pageIndex < CurrentIssue.Length)
        {
            CurrentPageIndex = pageIndex;
            CurrentPageNumber = pageIndex + 1;
            CurrentPageIsLast = CurrentPageNumber >= CurrentIssue.Length;

            await DownloadCurrentPageAndSiblingsAsync(); // note that this will change the CurrentPageUrl aswell

            OnPropertyChanged(nameof(PageNumberOfTotal));

            // Progress only moves forward: with Progress 5, going to index 4 changes nothing,
            // while index 5 sets Progress to 6 and reports 6 to the server.
            if (CurrentIssue.Progress <= pageIndex)
            {
                CurrentIssue.Progress = pageIndex + 1;
                // A failed server update is swallowed, and the local progress and the update
                // message still go ahead.
                await (TaskHelper
                    .RetryAndSwallowException(_comicLibraryClient.ContentItemUpdateReadPagesAsync(CurrentIssue.Id,
                        pageIndex + 1)));
                _messenger.Send(new ItemEventMessage<Issue>(CurrentIssue, ItemEventType.Update));
            }
        }
    }

    [RelayCommand]
    public void NextIssue()
    {
        Task.Run(NextIssueAsync);
    }

    private async Task NextIssueAsync()
    {
        using var ws = _isWorkingService.GetWorkingScope();
        // Asks for the series' items filtered as not-read; the result is null when the call fails.
        var result = await TaskHelper.RetryAndSwallowException(
            _comicLibraryClient.ContentItemsListAsync(
                0,
                1,
                null,
                null,
                "not-read",
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                CurrentSeries!.Id
            ), "messages.errorWhileLoadingItems");
        if (result == null)
        {
            return;
        }

        var issues = result.CurrentPage;

        // The issue is set on the main thread because its setter raises several property
        // notifications and starts navigation.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Issues are sorted by volume and then by number, and the first one not fully read is
            // chosen.
            var nextIssue = issues.OrderBy(o => o.Volume).ThenBy(o => o.Number)
                .FirstOrDefault(o => o.ProgressPercent < 1.0);
            if (nextIssue != null)
            {
                CurrentIssue = nextIssue;
            }
            else
            {
                await NotificationHelper.ShowToast("messages.lastIssueInSeries");
                // Leaves the viewer by going back two levels when no unread issue is left.
                await Shell.Current.GoToAsync(@"../../");
            }
        });
    }

    [RelayCommand]
    public void RemoveSeries()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (await NotificationHelper.ShowAcceptDeclineDialog("ui.pleaseConfirm",
                    "messages.doYouConfirmSeriesRemoval", "ui.yes",
                    "ui.no"))
            {
                var success = await TaskHelper.RetryAndSwallowException(
                    _comicLibraryClient.ContainerItemRemoveAsync(CurrentSeries!.Id),
                    "messages.errorWhileRemovingItem");
                // The delete message and navigation away both depend on success.
                if (success)
                    _messenger.Send(new ItemEventMessage<Series>(CurrentSeries, ItemEventType.Delete));
                if (success)
                {
                    await Shell.Current.GoToAsync(@"../../");
                }
            }
        });
    }

    [RelayCommand]
    public void ClearCache()
    {
        Task.Run(ClearCacheAsync);
    }


    private async Task ClearCacheAsync()
    {
        // The server cache clear is started before the local cache is emptied with a zero age, and
        // both finish before the pages are downloaded again.
        var apiTask = _comicLibraryClient.ContentItemClearCacheAsync(CurrentIssue!.Id);
        _remoteResourceCacheService.ClearCache(TimeSpan.Zero);
        await apiTask;

        await DownloadCurrentPageAndSiblingsAsync();
        await NotificationHelper.ShowToast("messages.done");
    }

    [RelayCommand]
    public void Exit()
    {
        MainThread.BeginInvokeOnMainThread(async () => { await Shell.Current.GoToAsync("../"); });
    }

    private async Task DownloadCurrentPageAndSiblingsAsync()
    {
        // The current page is awaited first so it can be shown before the neighbours load; a null
        // result keeps the previous image URL.
        var currentPage = await DownloadPage(CurrentPageIndex);
        if (currentPage != null)
        {
            CurrentPageUrl = currentPage;
        }

        // Prefetches the next, previous and two further pages; any index outside the issue simply
        // yields null.
        Task<string?>[] siblingTasks =
        [
            Task.Run(() => DownloadPage(CurrentPageIndex + 1)),
            Task.Run(() => DownloadPage(CurrentPageIndex - 1)),
            Task.Run(() => DownloadPage(CurrentPageIndex + 2)),
            Task.Run(() => DownloadPage(CurrentPageIndex + 3)),
        ];
        await Task.WhenAll(siblingTasks);
    }

    private async Task<string?> DownloadPage(int pageIndex)
    {
        if (CurrentIssue != null && pageIndex >= 0 && pageIndex < CurrentIssue.Length)
        {
            // Page paths from the issue are appended directly to the server URL, e.g. a server URL
            // plus a relative path such as "/pages/3".
            string imageUrl = _globalStateService.ServerUrl + CurrentIssue.PagesUrls[pageIndex];
            return await _remoteResourceCacheService.Get(new Uri(imageUrl));
        }

        return null;
    }
}
