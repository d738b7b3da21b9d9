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

    public HomePageViewModel(GlobalStateService globalStateService)
    {
        _globalStateService = globalStateService;
        // Clients are built only when the profile-loaded signal is true; until then both clients
        // are null and the load commands cannot run.
        _globalStateService.ProfileLoadedSubject.Subscribe(o =>
        {
            if (o)
            {
                // One HttpClient is shared by both clients, and each true signal builds a new pair
                // with the current server address and key.
                var httpClient = new HttpClient();

                _comicLibraryClient = new ComicLibraryClient(_globalStateService.ServerUrl, httpClient)
                {
                    ApiKey = _globalStateService.ApiKey
                };

                _currentProfileClient = new CurrentProfileClient(_globalStateService.ServerUrl, httpClient)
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
        var profile = await _currentProfileClient.SingleAsync();

        Profile = profile;
    }

    [RelayCommand]
    public void LoadComicLibraryStatistics()
    {
        Task.Run(LoadComicLibraryStatisticsAsync);
    }

    private async Task LoadComicLibraryStatisticsAsync()
    {
        // Each call adds a new entry and never clears the list, so every load that finishes
        // appends another statistics item.
        var statistics = await _comicLibraryClient.StatisticsAsync();

        statistics.LibraryName = LocalizeHelper.Localize(statistics.LibraryName);
        
        // This runs on a pool thread from Task.Run, not on the UI thread, while the page binds to
        // this collection.
        Statistics.Add(statistics);
    }

    [RelayCommand]
    public void Load()
    {
        Task.Run(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // Both requests start together; WhenAll waits for both, and an exception from either ends
        // up in the task that Task.Run returns.
        var tasks = new[]
        {
            LoadProfileAsync(),
            LoadComicLibraryStatisticsAsync()
        };
        await Task.WhenAll(tasks);
    }
}
