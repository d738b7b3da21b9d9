/*
 * Logs in against the entered server and ensures the profile holds an API key for this device,
 * keeping that key in the global state service. LoginAsync gets a session key, loads the profile,
 * and then either reuses a key whose display name matches this device or uploads a new one.
 * IsWorking mirrors the working service's subject.
 */
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Devices;
using NanoidDotNet;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralarel.App.Pages;
internal partial class LoginPageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;
    private readonly Cloud.Dralenex.Shared.Maui.Services.IsWorkingService _isWorkingService;
    private bool _isWorking;
    public bool IsWorking { get => _isWorking; set => SetProperty(ref _isWorking, value); }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoginCommand))] public partial string ServerUrl { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoginCommand))] public partial string Username { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoginCommand))] public partial string Password { get; set; }

    /// <summary>
    /// Starts LoginAsync on the thread pool and returns without waiting for it.
    /// </summary>
    [RelayCommand] public void Login() => Task.Run(LoginAsync);
    private async Task LoginAsync()
    {
        // Stored before validation, so the entered values are kept even when the checks or the
        // login below fail.
        _globalStateService.ServerUrl = ServerUrl;
        _globalStateService.Username = Username;
        _globalStateService.Password = Password;

        // Held by using until LoginAsync returns, on every path including the early returns.
        using var workingScope = _isWorkingService.GetWorkingScope();

        if (string.IsNullOrEmpty(ServerUrl) ||
            string.IsNullOrEmpty(Username) ||
            string.IsNullOrEmpty(Password))
        {
            await NotificationHelper.ShowToast("messages.fillAllFields");
            return;
        }

        using var httpClient = new System.Net.Http.HttpClient();
        var loginClient = new LoginClient(ServerUrl, httpClient);

        // When a step fails, LoginAsync stops before ApiKey is set.
        var sessionKey = await TaskHelper.RetryAndSwallowException(loginClient.LocalLoginAsync(Username, Password, false, CancellationToken.None), "messages.authenticationError");
        if (sessionKey is null)
        {
            await NotificationHelper.ShowToast("messages.authenticationError");
            return;
        }

        var profileClient = new CurrentProfileClient(ServerUrl, httpClient) { SessionKey = sessionKey };

        // Display name that identifies this device's key; name N, maker M and model X give "N (M
        // X)".
        var apiKeyDisplayName = $"{DeviceInfo.Name} ({DeviceInfo.Manufacturer} {DeviceInfo.Model})";
        var profile = await TaskHelper.RetryAndSwallowException(profileClient.SingleAsync(CancellationToken.None), "messages.authenticationError");
        // A null profile means the call failed after retries and the error was already shown.
        if (profile is null)
        {
            return;
        }
        // A key already made for this device is reused, so repeated logins from one device add no
        // new keys.
        var apiKey = profile.ApiKeys.FirstOrDefault(x => x.DisplayName == apiKeyDisplayName);
        if (apiKey is not null)
        {
            _globalStateService.ApiKey = apiKey.Key;
            return;
        }

        // The new key is 32 characters drawn from the given alphabet.
        apiKey = new ApiKey() { Key = Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", size: 32), DisplayName = apiKeyDisplayName };
        if (!await TaskHelper.RetryAndSwallowException(profileClient.AddApiKeyAsync(apiKey, CancellationToken.None), "messages.authenticationError"))
        {
            await NotificationHelper.ShowToast("messages.authenticationError");
            return;
        }
        _globalStateService.ApiKey = apiKey.Key;
    }
    /// <summary>
    /// Same check as in LoginAsync; it is re-evaluated whenever any of the three fields changes.
    /// </summary>
    public bool LoginCanExecute()
    {
        return
            !string.IsNullOrEmpty(ServerUrl) &&
            !string.IsNullOrEmpty(Username) &&
            !string.IsNullOrEmpty(Password);
    }

    public LoginPageViewModel(GlobalStateService globalStateService, Cloud.Dralenex.Shared.Maui.Services.IsWorkingService isWorkingService)
    {
        // Only the server and username are prefilled; the password is not restored from global
        // state.
        ServerUrl = globalStateService.ServerUrl;
        Username = globalStateService.Username;
        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;

        _isWorkingService.IsWorkingSubject.Subscribe(x =>
        {
            IsWorking = x;
        });
    }
}
