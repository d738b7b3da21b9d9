using System.Net.Http.Json;
using System.Text.Json;
using Cloud.Dralenex.Shared.Models;

namespace Cloud.Dralenex.Shared.Services;

/// <summary>
/// Compares the version in the manifest at manifestUri with the running one.
/// </summary>
public abstract class ManifestUpdateCheckerBase(string? manifestUri, decimal currentVersion)
{
    public async Task<UpdateManifest?> FetchManifestAsync()
    {
        using var client = new HttpClient();
        return await client.GetFromJsonAsync<UpdateManifest>(manifestUri);
    }

    /// <summary>
    /// The manifest when it names a newer version; null when not, or when it cannot be fetched.
    /// </summary>
    public async Task<UpdateManifest?> GetAvailableUpdateAsync()
    {
        try
        {
            var manifest = await FetchManifestAsync();
            return manifest?.Version > currentVersion ? manifest : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException)
        {
            return null;
        }
    }
}
