/*
 * Lets the user search volumes by name through the API bridge, shows the hits as a bound list and
 * links the chosen hit's key to the current series. The constructor builds both clients on one
 * shared HttpClient with the server URL and API key from global state, and offers a single choose
 * action backed by SelectResultCommand. Search and SelectResult each start their work with
 * Task.Run and hold a working scope from IsWorkingService while it runs. When the link succeeds,
 * an update message is sent for the series and the page navigates back.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.Client;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Microsoft.Maui.ApplicationModel;
using MauiIcons.Material.Outlined;
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Services;

using IMessenger = CommunityToolkit.Mvvm.Messaging.IMessenger;

namespace Bralarel.App.Pages
{
    internal partial class SearchOnComicVinePageViewModel : ObservableObject
    {
        private readonly GlobalStateService _globalStateService;
        private readonly ApiBridgeClient _apiBridgeClient;
        private readonly ComicLibraryClient _comicLibraryClient;
        private readonly IMessenger _messenger;
        private readonly IsWorkingService _isWorkingService;

        [ObservableProperty] public partial string? SearchText { get; set; }
        [ObservableProperty] public partial Series? Series { get; set; }
        [ObservableProperty] public partial List<DynamicCommand>? Commands { get; set; }
        [ObservableProperty] public partial ObservableCollection<BaseItem> Results { get; set; } = new();

        public SearchOnComicVinePageViewModel(GlobalStateService globalStateService, IMessenger messenger, IsWorkingService isWorkingService)
        {
            _globalStateService = globalStateService;
            _isWorkingService = isWorkingService;

            // Both clients send their requests through this one HttpClient instance.
            var httpClient = new HttpClient();

            this._apiBridgeClient = new ApiBridgeClient(_globalStateService.ServerUrl, httpClient)
            {
                ApiKey = _globalStateService.ApiKey
            };

            this._comicLibraryClient = new ComicLibraryClient(_globalStateService.ServerUrl, httpClient)
            {
                ApiKey = _globalStateService.ApiKey
            };

            _messenger = messenger;

            Commands = new List<DynamicCommand>
            {
                new()
                {
                    DisplayName = "actions.chooseThis".Localize(),
                    Command = SelectResultCommand,
                    Icon = MaterialOutlinedIcons.Done_24filled,
                }
            };
        }

        [RelayCommand]
        public void Search()
        {
            // The command returns at once, and the task is discarded, so exceptions thrown in
            // SearchAsync are not observed here.
            _ = Task.Run(SearchAsync);
        }

        private async Task SearchAsync()
        {
            // The scope is disposed when the method returns, including the path where the text is
            // too short and nothing is searched.
            using var ws = _isWorkingService.GetWorkingScope();
            // Null counts as empty, and only text longer than three characters is searched: "Bat"
            // (3) does nothing, while "Batm" (4) runs the search.
            if ((SearchText ?? string.Empty).Length > 3)
            {
                var result = await _apiBridgeClient.SearchVolumesByNameAsync(SearchText).RetryAndSwallowException("messages.errorWhileSearching");
                // A null result leaves the existing Results untouched instead of clearing them.
                if (result != null)
                {
                    // The results are bound, so they are replaced on the main thread.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        Results.Clear();
                        foreach (var item in result)
                        {
                            // Id stores the numeric key as a string, and SelectResultAsync parses
                            // it back with Convert.ToInt32.
                            Results.Add(new BaseItem
                            {
                                Title = $"{item.Name}, {item.MoreData}",
                                PreviewImageUrl = item.ImageUrl,
                                Id = Convert.ToString(item.Key),
                            });
                        }
                    });
                }
            }
        }

        [RelayCommand]
        public void SelectResult(BaseItem item)
        {
            _ = Task.Run(async () => { await SelectResultAsync(item); });
        }

        private async Task SelectResultAsync(BaseItem item)
        {
            using var ws = _isWorkingService.GetWorkingScope();

            // Series must already be set, because it is dereferenced with the null-forgiving
            // operator, and a non-numeric item Id makes Convert.ToInt32 throw.
            if (await _comicLibraryClient.ContainerItemSetComicVineIdAsync(Series!.Id!, Convert.ToInt32(item.Id)).RetryAndSwallowException("messages.errorWhileSettingComicVineId"))
            {
                // Sent only when the call returns true, so listeners update the series only after
                // a successful link.
                _messenger.Send(new ItemEventMessage<Series>(Series!, ItemEventType.Update));

                // This code runs on a pool thread, so navigation is posted to the main thread, and
                // "../" goes back one page.
                MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync("../"));
            }
        }
    }
}
