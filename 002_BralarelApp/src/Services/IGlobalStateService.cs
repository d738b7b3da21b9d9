using System.Reactive.Subjects;

namespace Bralarel.App.Services;

internal interface IGlobalStateService
{
    string? ServerUrl { get; set; }
    string? Username { get; set; }
    string? Password { get; set; }
    string? ApiKey { get; set; }
    Client.Profile? Profile { get; set; }
    Client.Configuration? Configuration { get; set; }
    ReplaySubject<bool> ProfileLoadedSubject { get; }
    ReplaySubject<bool> ConfigurationLoadedSubject { get; }
    Size WindowSize { get; set; }
    BehaviorSubject<Size> WindowSizeSubject { get; }
}
