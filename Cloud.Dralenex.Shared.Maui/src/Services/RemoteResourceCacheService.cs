using System.Collections.Concurrent;

namespace Cloud.Dralenex.Shared.Maui.Services;

public class RemoteResourceCacheService
{
    private readonly string _cachePath = Path.Combine(FileSystem.Current.AppDataDirectory, "cache");

    // statics so we don't bother the server too much
    private static readonly HttpClient _httpClient = new(new SocketsHttpHandler());
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    public RemoteResourceCacheService()
    {
        Directory.CreateDirectory(this._cachePath);

        ClearExpiredCache();
    }

    /// <summary>
    ///     Make sure the contents are downloaded or are already downloaded
    /// </summary>
    /// <param name="uri"></param>
    /// <exception cref="HttpRequestException"></exception>
    public async Task EnsureCache(Uri uri)
    {
        // the file name should be the hash of the url
        var filename = Cloud.Dralenex.Shared.Shared.Helpers.StringHelper.Hash(uri.ToString());
        var filePath = Path.Combine(_cachePath, filename);

        // example: there are multiple requests that will download the same file, so we need synchronization per file
        var callerLock =
            _fileLocks.GetOrAdd(filePath, static key => new SemaphoreSlim(1, 1)); // the caller needs to have a lock
        await callerLock.WaitAsync();
        try
        {
            var file = new FileInfo(filePath);
            if (file.Exists == false || file.LastWriteTimeUtc.AddDays(5) < DateTime.UtcNow)
            {
                using var stream = await _httpClient.GetStreamAsync(uri);
                // Written aside and moved in only once complete, so a broken download leaves no
                // partial file to be served from the cache.
                await using (var outStream = File.Create(filePath + ".part"))
                {
                    await stream.CopyToAsync(outStream);
                }
                File.Move(filePath + ".part", filePath, true);
            }
        }
        finally
        {
            callerLock.Release();
        }
    }

    public string? GetFromCache(Uri uri)
    {
        var filename = Cloud.Dralenex.Shared.Shared.Helpers.StringHelper.Hash(uri.ToString());
        var filePath = Path.Combine(_cachePath, filename);
        return File.Exists(filePath) ? filePath : null;
    }

    public async Task<string?> Get(Uri uri)
    {
        await EnsureCache(uri);

        return GetFromCache(uri);
    }

    private void ClearExpiredCache()
    {
        ClearCache(TimeSpan.FromDays(5));
    }

    public void ClearCache(TimeSpan minimumAge)
    {
        if (Directory.Exists(_cachePath))
        {
            var di = new DirectoryInfo(_cachePath);
            foreach (var fi in di.EnumerateFiles("*.*", SearchOption.AllDirectories)
                         .Where(o => o.LastWriteTimeUtc < DateTime.UtcNow.Subtract(minimumAge))
                         .ToList())
            {
                File.Delete(fi.FullName);
            }
        }
    }
}
