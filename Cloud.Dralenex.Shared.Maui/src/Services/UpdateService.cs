using System.Reactive.Subjects;
using Azure.Storage.Blobs;
#if WINDOWS
using Cloud.Dralenex.Shared.Maui.Platforms.Windows;
#endif
using Cloud.Dralenex.Shared.Models;
using Cloud.Dralenex.Shared.Services;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.Configuration;

namespace Cloud.Dralenex.Shared.Maui.Services;

public class UpdateService : ManifestUpdateCheckerBase
{
    private readonly IFileSaver _fileSaver;
    private readonly IsWorkingService _isWorkingService;
    private readonly BaseStateService _baseStateService;
    private readonly BlobServiceClient _blobServiceClient;
    private readonly BlobContainerClient _blob;

    public UpdateService(IConfiguration configuration, IFileSaver fileSaver, IsWorkingService isWorkingService, BaseStateService baseStateService) : base(configuration["UpdaterManifestUri"], decimal.Parse(configuration["Version"]!))
    {
        this._fileSaver = fileSaver;
        this._isWorkingService = isWorkingService;
        this._baseStateService = baseStateService;

        Task.Run(Check);

        this._timer.Elapsed += async (s, e) => await Check();
        this._timer.Start();
    }

    readonly System.Timers.Timer _timer = new(TimeSpan.FromMinutes(20));
    private object _checking = false;

    public BehaviorSubject<bool> NewVersionAvailableSubject { get; } = new(false);
    private async Task Check()
    {
        lock (_checking)
        {
            if ((bool)_checking) return;
            _checking = true;
        }

        try
        {
            if (await this.GetAvailableUpdateAsync() != null)
            {
                this.NewVersionAvailableSubject.OnNext(true);
            }
        }
        finally
        {
            _checking = false;
        }
    }

    public async Task DownloadPackage()
    {

        using var client = new HttpClient();

        var remoteManifest = await this.FetchManifestAsync();

        using (this._isWorkingService.GetWorkingScope())
        {
            using var stream = await client.GetStreamAsync(remoteManifest.PackageUri);

            var downloadsPath = KnownFolders.GetPath(KnownFolder.Downloads);

            var downloadFileName = Path.Combine(downloadsPath, Path.GetFileName(remoteManifest.PackageUri));

            try
            {
                using (var outStream = File.Create(downloadFileName))
                {
                    await stream.CopyToAsync(outStream);
                }

                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest(Path.GetFileName(remoteManifest.PackageUri), new Microsoft.Maui.Storage.ReadOnlyFile(downloadFileName)));

            }
            catch (Exception ex)
            {
                await Shell.Current.DisplaySnackbar($"Sì è verificato un errore: '{ex.Message}'.");
            }
        }
    }
}
