// Stands in for the device parts of MAUI Essentials, which throw on plain net10.0: Preferences and
// SecureStorage (JSON files under the host's data folder), FileSystem (folders under it, app package
// files from the program's folder), DeviceInfo, AppInfo, and Browser, Launcher and Share, whose
// requests are reported (printed) instead of opening anything. Installed through the internal
// SetDefault/SetCurrent methods.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace HeadlessHost;

internal static class Essentials
{
    public static void Install(HostOptions options, Action<string> report)
    {
        Directory.CreateDirectory(options.DataDirectory);
        var launcher = new Requests(report);
        Set(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(options.DataDirectory, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new JsonSecureStorage(Path.Combine(options.DataDirectory, "securestorage.json")));
        Set(typeof(FileSystem), "SetCurrent", new Files(options.DataDirectory));
        Set(typeof(DeviceInfo), "SetCurrent", new Device(options.DeviceName));
        Set(typeof(AppInfo), "SetCurrent", new Info());
        Set(typeof(Browser), "SetDefault", launcher);
        Set(typeof(Launcher), "SetDefault", launcher);
        Set(typeof(Share), "SetDefault", launcher);
    }

    private static void Set(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [value]);

    /// <summary>Key/value pairs kept as JSON in one file.</summary>
    private class JsonStore(string path)
    {
        private readonly object _lock = new();
        private JsonObject? _values;

        protected JsonObject Values => _values ??= File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : [];

        protected T Read<T>(Func<JsonObject, T> read)
        {
            lock (_lock) return read(Values);
        }

        protected void Write(Action<JsonObject> write)
        {
            lock (_lock)
            {
                write(Values);
                File.WriteAllText(path, Values.ToJsonString());
            }
        }
    }

    private sealed class JsonPreferences(string path) : JsonStore(path), IPreferences
    {
        private static string Key(string key, string? sharedName) => sharedName == null ? key : $"{sharedName}/{key}";

        public bool ContainsKey(string key, string? sharedName = null) => Read(v => v.ContainsKey(Key(key, sharedName)));

        public void Remove(string key, string? sharedName = null) => Write(v => v.Remove(Key(key, sharedName)));

        public void Clear(string? sharedName = null) => Write(v =>
        {
            foreach (var key in v.Select(o => o.Key).Where(o => sharedName == null ? !o.Contains('/') : o.StartsWith(sharedName + "/")).ToList())
                v.Remove(key);
        });

        /// <summary>
        /// Any value that System.Text.Json can serialize is stored here, while MAUI's Preferences
        /// accepts only a fixed set of simple types and throws NotSupportedException for the
        /// others.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null) => Write(v =>
        {
            if (value == null) v.Remove(Key(key, sharedName));
            else v[Key(key, sharedName)] = JsonSerializer.SerializeToNode(value);
        });

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            Read(v => v[Key(key, sharedName)] is { } node ? node.Deserialize<T>()! : defaultValue);
    }

    /// <summary>
    /// Values sit as plain text in the JSON file, unlike MAUI's SecureStorage, which protects them
    /// with the platform's secure store.
    /// </summary>
    private sealed class JsonSecureStorage(string path) : JsonStore(path), ISecureStorage
    {
        public Task<string?> GetAsync(string key) => Task.FromResult(Read(v => (string?)v[key]));

        public Task SetAsync(string key, string value)
        {
            Write(v => v[key] = value);
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var removed = false;
            Write(v => removed = v.Remove(key));
            return removed;
        }

        public void RemoveAll() => Write(v => v.Clear());
    }

    private sealed class Files(string root) : IFileSystem
    {
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "Cache")).FullName;

        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "AppData")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class Device(string name) : IDeviceInfo
    {
        public string Model => "HeadlessHost";
        public string Manufacturer => "Bralarel";
        public string Name => name;
        public string VersionString => Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform { get; } = DevicePlatform.Create("Headless");
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    private sealed class Info : IAppInfo
    {
        private static readonly AssemblyName _app = (Assembly.GetEntryAssembly() ?? typeof(Info).Assembly).GetName();
        public string PackageName => "bralarel.app";
        public string Name => "Bralarel";
        public string VersionString => Version.ToString();
        public Version Version => _app.Version ?? new Version(1, 0);
        public string BuildString => Version.Build.ToString();
        /// <summary>
        /// Always Light here, whereas MAUI reports the system's current theme.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// Does nothing here; MAUI opens the app's page in the system settings.
        /// </summary>
        public void ShowSettingsUI() { }
    }

    /// <summary>Browser, launcher and share requests: reported, then answered as done.</summary>
    private sealed class Requests(Action<string> report) : IBrowser, ILauncher, IShare
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Done($"[browser] {uri}");
        /// <summary>
        /// Every URI counts as openable here, while MAUI's launcher asks the platform whether some
        /// app can handle it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Done($"[launcher] {uri}");
        public Task<bool> OpenAsync(OpenFileRequest request) => Done($"[launcher] {request.File?.FullPath}");
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
        public Task RequestAsync(ShareTextRequest request) => Done($"[share] {request.Text ?? request.Uri}");
        public Task RequestAsync(ShareFileRequest request) => Done($"[share] {request.File?.FullPath}");
        public Task RequestAsync(ShareMultipleFilesRequest request) =>
            Done($"[share] {string.Join(", ", request.Files?.Select(o => o.FullPath) ?? [])}");

        private Task<bool> Done(string line)
        {
            report(line);
            return Task.FromResult(true);
        }
    }
}
