#if WINDOWS
using Package = Windows.ApplicationModel.Package;
using Windows.Storage;
#endif
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;


namespace Cloud.Dralenex.Shared.Maui.Helpers;

public static class ResourceHelper
{
    /// <summary>
    /// Path segments are joined with the directory separator. Only file names are returned, not
    /// subfolders. The packaged branch blocks on the WinRT calls.
    /// </summary>
    public static IEnumerable<string> ListAssets(params string[] path)
    {
#if WINDOWS
        if (AppInfo.Current.PackagingModel == AppPackagingModel.Packaged)
            return Package.Current.InstalledLocation.GetFolderAsync(string.Join(Path.DirectorySeparatorChar, path)).GetAwaiter().GetResult().GetFilesAsync().GetAwaiter().GetResult().Select(f => f.Name);
#endif

        // When unpackaged, the path is relative to the current working directory.
        return Directory.GetFiles(string.Join(Path.DirectorySeparatorChar, path)).Select(o => Path.GetFileName(o));
    }

    /// <summary>
    /// The whole resource is held in memory before encoding.
    /// </summary>
    public static async Task<string> ResourceAsBase64Async(string resource)
    {
        using var resourceStream = await ResourceAsStreamAsync(resource);
        using var memoryStream = new MemoryStream();
        resourceStream.CopyTo(memoryStream);

        return Convert.ToBase64String(memoryStream.ToArray());
    }
    public static async Task<string> ResourceAsStringAsync(string resource)
    {
        using var resourceStream = await ResourceAsStreamAsync(resource);
        using var reader = new StreamReader(resourceStream);

        return reader.ReadToEnd();
    }
    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public static async Task<Stream> ResourceAsStreamAsync(string resource)
    {
        if (AppInfo.Current.PackagingModel == AppPackagingModel.Unpackaged)
            return File.OpenRead(resource);

        return await FileSystem.OpenAppPackageFileAsync(resource);
    }
}
