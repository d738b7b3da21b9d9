/*
 * Backs a notes page by fetching notes through a client built from the server address and API key
 * in the global state service. The notes go into a bound collection. Loads run on background tasks
 * and take a semaphore one at a time. A reset load clears the collection before fetching. Page
 * commands start a load, open a note by shell navigation, or show and hide the add pop-up through
 * observable properties.
 */
using System.Collections.ObjectModel;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NLog;

namespace Bralarel.App.Pages;

internal partial class NotesPageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;
    private readonly NotesClient _notesClient;
    private readonly IsWorkingService _isWorkingService;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    // Shared by every notes view model, so building one opens no new connections.
    private static readonly HttpClient _httpClient = new();

    [ObservableProperty] private ObservableCollection<BaseNote> _items = new();
    [ObservableProperty] private string _newNoteTitle;
    [ObservableProperty] private bool _addItemPopUpIsVisible;

    public NotesPageViewModel(GlobalStateService globalStateService,
        IsWorkingService isWorkingService)
    {
        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;
        _notesClient = new NotesClient(_globalStateService.ServerUrl, _httpClient)
        {
            ApiKey = _globalStateService.ApiKey
        };

        // The first load starts on a pool thread and the constructor returns without waiting, so
        // Items stays empty until the fetch completes.
        Task.Run(async () =>
        {
            LoadState();
            await LoadItemsAsync(true);
        });
    }

    private void LoadState()
    {
    }

    [RelayCommand]
    public void LoadItems(bool reset = false)
    {
        // The command returns at once while the load runs on a pool thread.
        Task.Run(async () => await LoadItemsAsync(reset));
    }

    private async Task LoadItemsAsync(bool reset = false)
    {
        // One load at a time, so a reload waits for the load under way instead of adding its
        // notes next to it.
        await _loadLock.WaitAsync();
        try
        {
            _logger.Trace($"LoadItemsAsync reset: {reset}.");

            if (reset)
            {
                // Clearing happens inside the lock and before the fetch, so the list stays empty
                // while the server is queried and remains empty if the fetch yields null.
                await MainThread.InvokeOnMainThreadAsync(Items.Clear);
            }


            // The working scope is disposed when the try block exits, so it covers both the fetch
            // and the main-thread fill.
            using var _ = _isWorkingService.GetWorkingScope();

            var notes =
                await TaskHelper.RetryAndSwallowException(_notesClient.ListAsync(), "messages.errorWhileLoadingItems");

            // A null result ends the load without adding to Items.
            if (notes == null)
            {
                return;
            }

            // The list is filled on the main thread that it binds from.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var item in notes)
                {
                    Items.Add(item);
                }
            });
        }
        finally
        {
            // Releasing in finally keeps a failed load from blocking every later load.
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
        await LoadItemsAsync(true);
    }


    [RelayCommand]
    public static void OpenNote(BaseNote? baseNote)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Navigates to the "note" route with animation, passing the note's Id as the "id"
            // query parameter.
            await Shell.Current.GoToAsync("note",
                true,
                new ShellNavigationQueryParameters
                {
                    { "id", baseNote!.Id }
                });
        });
    }

    [RelayCommand]
    public void ShowAdd()
    {
        // The title is reset before the pop-up opens, so text from an earlier add is not shown
        // again.
        NewNoteTitle = string.Empty;
        AddItemPopUpIsVisible = true;
    }

    [RelayCommand]
    public void ConfirmAdd()
    {
        Task.Run(ConfirmAddAsync);
    }

    private async Task ConfirmAddAsync()
    {
        using var _ = _isWorkingService.GetWorkingScope();

        AddItemPopUpIsVisible = false;
    }

    [RelayCommand]
    public void CancelAdd()
    {
        // Only hides the pop-up; the typed title stays until the next ShowAdd clears it.
        AddItemPopUpIsVisible = false;
    }
}
