/*
 * Replaces the platform pieces MAUI expects with in-process versions so views and services run
 * without a device. Every setup step lives in the static constructor, which runs once per test run
 * when a test first touches TestHost, usually through the empty Init. Work dispatched to the UI
 * thread runs inline on the caller. Preferences and secure storage live in dictionaries.
 * File-system paths point into a temporary folder. A console-capture helper lets tests read what
 * the code printed.
 */
using System.Reflection;
using Microsoft.Maui.Dispatching;

// MAUI's run-time XAML loader keeps a cache that is not safe across threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cloud.Dralenex.Shared.Maui.Tests;

/// <summary>
/// What the platform gives MAUI, for tests with no screen: a dispatcher that runs work at once,
/// Preferences and FileSystem over a temporary folder, an Application with one window.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// A new temporary folder is created once per run, so app data from earlier runs is not seen.
    /// </summary>
    public static readonly string DataDirectory = Directory.CreateTempSubdirectory("maui-tests").FullName;

    static TestHost()
    {
        // The XAML parser finds XML namespaces only in assemblies already loaded, as after
        // UseMauiCommunityToolkit/UseMaterialOutlinedMauiIcons in an app.
        _ = new[] { typeof(CommunityToolkit.Maui.Options), typeof(MauiIcons.Material.Outlined.MaterialOutlinedExtension) };
        // Dispatching runs the action on the calling thread, so UI updates happen before the next
        // line of a test.
        DispatcherProvider.SetCurrent(new InlineDispatcher());
        // MainThread's hook is internal, so it is set through reflection: every thread counts as
        // the main thread, and BeginInvokeOnMainThread runs the action at once.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [() => true, (Action<Action>)(action => action())]);
        SetDefault(typeof(Preferences), new MemoryPreferences());
        SetDefault(typeof(SecureStorage), new MemorySecureStorage());
        // FileSystem's setter is named SetCurrent instead of SetDefault.
        SetDefault(typeof(FileSystem), new TempFileSystem(), "SetCurrent");
        IApplication app = new Application { MainPage = new ContentPage() };
        // Creating the window attaches the main page, so views that look up the app's window have
        // one.
        app.CreateWindow(null);
    }

    /// <summary>
    /// Empty on purpose: calling it is enough to run the static constructor.
    /// </summary>
    public static void Init() { }

    static void SetDefault(Type facade, object implementation, string method = "SetDefault")
        => facade.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

    /// <summary>Runs the action and returns what it printed.</summary>
    public static async Task<string> CaptureConsoleAsync(Func<Task> action)
    {
        var writer = new StringWriter();
        var previous = Console.Out;
        // Console.Out is process-wide, which is one reason tests must not run in parallel.
        Console.SetOut(writer);
        // The finally restores the real writer even if the action throws; the exception then
        // propagates and no output is returned.
        try { await action(); }
        finally { Console.SetOut(previous); }
        return writer.ToString();
    }

    sealed class InlineDispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        /// <summary>
        /// The delayed action runs on a thread-pool thread after the delay, not inline.
        /// </summary>
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
        /// <summary>
        /// Timers are not provided; code that asks for one fails with NotSupportedException.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        public IDispatcher? GetForCurrentThread() => this;
    }

    sealed class MemoryPreferences : IPreferences
    {
        readonly Dictionary<string, object?> _values = [];
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => _values.Remove(key);
        public void Clear(string? sharedName = null) => _values.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => _values[key] = value;
        /// <summary>
        /// sharedName is ignored, and reading a key stored with another type throws
        /// InvalidCastException from the cast.
        /// </summary>
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => _values.TryGetValue(key, out var value) ? (T)value! : defaultValue;
    }

    sealed class MemorySecureStorage : ISecureStorage
    {
        readonly Dictionary<string, string> _values = [];
        /// <summary>
        /// A missing key gives null, the same as an absent secure value.
        /// </summary>
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.Remove(key);
        public void RemoveAll() => _values.Clear();
    }

    sealed class TempFileSystem : IFileSystem
    {
        /// <summary>
        /// The cache lives in a subfolder of the data folder, so one temporary folder holds
        /// everything.
        /// </summary>
        public string CacheDirectory => Path.Combine(DataDirectory, "cache-root");
        public string AppDataDirectory => DataDirectory;
        /// <summary>
        /// Package files are opened relative to the working directory, which is the test output
        /// folder.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(filename));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(filename));
    }
}
