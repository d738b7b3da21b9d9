using System.Reactive.Subjects;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Services;
using NLog;

namespace Bralarel.App.Services;

/// <summary>
/// The app's one state: the server and user the login page starts from (storage), the API key
/// (secure storage) and what it loads from the server (profile, configuration), and the window size
/// (storage).
/// </summary>
internal class GlobalStateService : BaseStateService, IGlobalStateService
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    private string? _apiKey;
    private Profile? _profile;
    private Configuration? _configuration;

    public GlobalStateService()
    {
        WindowSizeSubject = new BehaviorSubject<Size>(WindowSize);

        // A saved key loads its profile; without one the profile signal says "none" at once.
        Task.Run(async () =>
        {
            var apiKey = await GetFromProtectedStorage<string>(nameof(ApiKey));
            if (apiKey == null)
            {
                Profile = null;
                return;
            }

            _apiKey = apiKey;
            await LoadAsync(apiKey);
        });
    }

    public string? ServerUrl
    {
        get => GetFromStorage<string>(nameof(ServerUrl));
        set => SetToStorage(nameof(ServerUrl), value);
    }

    public string? Username
    {
        get => GetFromStorage<string>(nameof(Username));
        set => SetToStorage(nameof(Username), value);
    }

    public string? Password { get; set; }

    /// <summary>
    /// Kept in secure storage. Setting a key loads the profile and the server configuration with
    /// it; null clears the saved key.
    /// </summary>
    public string? ApiKey
    {
        get => _apiKey;
        set
        {
            _apiKey = value;
            // Started here, so the stored key follows the order of the sets.
            var storing = SetToProtectedStorage(nameof(ApiKey), value);
            if (value != null)
            {
                Task.Run(async () =>
                {
                    await storing;
                    await LoadAsync(value);
                });
            }
        }
    }

    /// <summary>Replays the current value: true once a profile is loaded, false without one.</summary>
    public ReplaySubject<bool> ProfileLoadedSubject { get; } = new(1);

    public Profile? Profile
    {
        get => _profile;
        set
        {
            _profile = value;
            ProfileLoadedSubject.OnNext(value != null);
        }
    }

    public ReplaySubject<bool> ConfigurationLoadedSubject { get; } = new(1);

    public Configuration? Configuration
    {
        get => _configuration;
        set
        {
            _configuration = value;
            ConfigurationLoadedSubject.OnNext(value != null);
        }
    }

    public Size WindowSize
    {
        get => GetFromStorage(nameof(WindowSize), Size.Zero);
        set
        {
            SetToStorage(nameof(WindowSize), value);
            WindowSizeSubject.OnNext(value);
        }
    }

    public BehaviorSubject<Size> WindowSizeSubject { get; }

    private async Task LoadAsync(string apiKey)
    {
        try
        {
            using var httpClient = new HttpClient();
            var profile = await new CurrentProfileClient(ServerUrl, httpClient) { ApiKey = apiKey }.SingleAsync();
            var configuration = await new ConfigurationClient(ServerUrl, httpClient) { ApiKey = apiKey }.SingleAsync();
            // A key set again meanwhile (or cleared) wins over this load.
            if (_apiKey != apiKey)
            {
                return;
            }

            Configuration = configuration;
            Profile = profile;
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Profile or configuration could not be loaded");
            Profile = null;
        }
    }
}
