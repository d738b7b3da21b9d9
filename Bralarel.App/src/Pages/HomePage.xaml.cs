using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Bralarel.App.Pages;

internal partial class HomePage : ContentPage
{
    public HomePage(HomePageViewModel viewModel)
    {
        // Set before InitializeComponent so the bindings to DefaultViewModel find it when the page
        // is built.
        DefaultViewModel = viewModel;
        InitializeComponent();
    }

    public HomePageViewModel DefaultViewModel { get; set; }
}

internal partial class HomePageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;
    private ComicLibraryClient _comicLibraryClient;
    private CurrentProfileClient _currentProfileClient;
    private readonly HttpClient _httpClient = new();

    public HomePageViewModel(GlobalStateService globalStateService)
    {
        _globalStateService = globalStateService;
        // Clients are built only when the profile-loaded signal is true; until then both clients
        // are null and the load commands cannot run.
        _globalStateService.ProfileLoadedSubject.Subscribe(o =>
        {
            if (o)
            {
                // One HttpClient, kept for the view model's life, is shared by both clients, and each
                // true signal builds a new pair with the current server address and key.
                _comicLibraryClient = new ComicLibraryClient(_globalStateService.ServerUrl, _httpClient)
                {
                    ApiKey = _globalStateService.ApiKey
                };

                _currentProfileClient = new CurrentProfileClient(_globalStateService.ServerUrl, _httpClient)
                {
                    ApiKey = _globalStateService.ApiKey
                };
                Load();
            }
        });
    }

    [ObservableProperty]
    public partial ObservableCollection<BaseItemLibraryStatistics> Statistics { get; set; } = [];

    [ObservableProperty]
    public partial Profile? Profile { get; set; }


    [RelayCommand]
    public void LoadProfile()
    {
        Task.Run(LoadProfileAsync);
    }

    private async Task LoadProfileAsync()
    {
        Profile = await _currentProfileClient.SingleAsync();
    }

    [RelayCommand]
    public void LoadComicLibraryStatistics()
    {
        Task.Run(LoadComicLibraryStatisticsAsync);
    }

    private async Task LoadComicLibraryStatisticsAsync()
    {
        // Each load replaces the entry, so reloading shows the statistics once.
        var statistics = await _comicLibraryClient.StatisticsAsync();

        statistics.LibraryName = LocalizeHelper.Localize(statistics.LibraryName);
        
        // The page binds to this collection, so it is changed on the UI thread.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            Statistics.Clear();
            Statistics.Add(statistics);
        });
    }

    [RelayCommand]
    public void Load()
    {
        Task.Run(() => LoadAsync().RetryAndSwallowException("messages.errorWhileLoadingItems"));
    }

    private async Task LoadAsync()
    {
        // Both requests start together; WhenAll waits for both, and an exception from either is
        // reported by Load.
        var tasks = new[]
        {
            LoadProfileAsync(),
            LoadComicLibraryStatisticsAsync()
        };
        await Task.WhenAll(tasks);
    }
}
