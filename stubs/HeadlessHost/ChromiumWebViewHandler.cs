// Stands in for the platform's web view under HybridWebView (WebView2, a Chromium, on Windows) in the
// headless host: the view's page runs in Debian's headless Chromium (/usr/bin/chromium, which .ci/run
// installs), started when the host shows a page holding a HybridWebView (AttachWhenShown) and ended with
// the view's handler or with the host. The page is served on loopback: HybridRoot/DefaultFile from the
// app package's raw assets, and _framework/hybridwebview.js as MAUI's own copy (a resource of
// Microsoft.Maui.dll), whose messages post to /__hwvSendMessage and reach the view's RawMessageReceived on
// the UI thread. Every other request is first handed to the view's WebResourceRequested event.
// EvaluateJavaScriptAsync runs the script in the page through the DevTools protocol.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using Bralarel.App.Pages;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace HeadlessHost;

public sealed class ChromiumWebViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, IViewHandler>(), new CommandMapper<IView, IViewHandler>
{
    [nameof(IHybridWebView.EvaluateJavaScriptAsync)] = (handler, _, args) => ((ChromiumWebViewHandler)handler).Evaluate((EvaluateJavaScriptAsyncRequest)args!),
})
{
    const string Chromium = "/usr/bin/chromium";
    static readonly List<Process> Running = [];

    private readonly HttpListener _listener = new();
    private readonly TaskCompletionSource<ClientWebSocket> _socket = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _answers = new();
    private readonly SemaphoreSlim _sending = new(1);
    private readonly string _profile = Directory.CreateTempSubdirectory("chromium-").FullName;
    private Process? _chromium;
    private int _id;

    static ChromiumWebViewHandler() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (Running) foreach (var chromium in Running.Where(o => !o.HasExited)) chromium.Kill(true);
    };

    /// <summary>From now on each HybridWebView of a page the shell shows gets this handler (call on the UI thread).</summary>
    public static void AttachWhenShown(HeadlessApp app) => app.Shell.Navigated += (_, _) =>
    {
        foreach (var view in app.CurrentPage!.GetVisualTreeDescendants().OfType<HybridWebView>().Where(o => o.Handler == null))
        {
            var handler = new ChromiumWebViewHandler();
            handler.SetMauiContext(app.Shell.Handler!.MauiContext!);
            view.Handler = handler;
        }
    };

    private HybridWebView View => (HybridWebView)VirtualView;

    protected override object CreatePlatformView() => new();

    protected override void ConnectHandler(object platformView)
    {
        base.ConnectHandler(platformView);
        _ = StartAsync(View.HybridRoot, View.DefaultFile).ContinueWith(
            o => { if (_listener.IsListening) Console.WriteLine($"[web] {o.Exception!.GetBaseException().Message}"); },
            TaskContinuationOptions.OnlyOnFaulted);
    }

    protected override void DisconnectHandler(object platformView)
    {
        _listener.Close();
        if (_chromium is { HasExited: false }) _chromium.Kill(true);
        if (_socket.Task.IsCompletedSuccessfully) _socket.Task.Result.Dispose();
        try { Directory.Delete(_profile, true); } catch (IOException) { }
        base.DisconnectHandler(platformView);
    }

    private async Task StartAsync(string root, string defaultFile)
    {
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening) _ = AnswerAsync(await _listener.GetContextAsync(), root);
        });

        (_chromium, var socket) = await StartChromiumAsync($"http://127.0.0.1:{port}/{defaultFile}", _profile, "800,600");
        _socket.SetResult(socket);

        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, default);
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var answer = JsonDocument.Parse(message.ToArray()).RootElement;
            message.SetLength(0);
            if (answer.TryGetProperty("id", out var id) && _answers.TryRemove(id.GetInt32(), out var waiting)) waiting.SetResult(answer);
        }
    }

    /// <summary>Starts headless Chromium on the page at that URL and connects to the page's DevTools socket.</summary>
    public static async Task<(Process, ClientWebSocket)> StartChromiumAsync(string url, string profile, string windowSize)
    {
        var devToolsPort = FreePort();
        var chromium = Process.Start(new ProcessStartInfo(Chromium,
        [
            "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--disable-background-networking", "--disable-component-update",
            "--disable-sync", "--no-first-run", $"--user-data-dir={profile}", $"--remote-debugging-port={devToolsPort}", $"--window-size={windowSize}", url,
        ]) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        lock (Running) Running.Add(chromium);
        chromium.BeginErrorReadLine();
        chromium.BeginOutputReadLine();

        // The page's DevTools socket, once Chromium lists the page
        using var http = new HttpClient();
        string? socketUrl = null;
        for (var i = 0; socketUrl == null && i < 100; i++)
        {
            try
            {
                socketUrl = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{devToolsPort}/json/list")).RootElement.EnumerateArray()
                    .Where(o => o.GetProperty("type").GetString() == "page").Select(o => o.GetProperty("webSocketDebuggerUrl").GetString()).FirstOrDefault();
            }
            catch (HttpRequestException) { }
            if (socketUrl == null) await Task.Delay(100);
        }
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(socketUrl ?? throw new TimeoutException("Chromium listed no page")), default);
        return (chromium, socket);
    }

    private async Task AnswerAsync(HttpListenerContext context, string root)
    {
        var (request, response) = (context.Request, context.Response);
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        (int Status, byte[] Bytes, string? Type) answer = (404, [], null);
        if (path == "/__hwvSendMessage")
        {
            // "<type>|<message>", a raw message URL-encoded
            var sent = (await new StreamReader(request.InputStream).ReadToEndAsync()).Split('|', 2);
            if (sent[0] == "__RawMessage") await View.Dispatcher.DispatchAsync(() => ((IHybridWebView)View).RawMessageReceived(Uri.UnescapeDataString(sent[1])));
            answer = (200, [], "text/plain");
        }
        else if (path == "/_framework/hybridwebview.js")
        {
            using var script = typeof(IHybridWebView).Assembly.GetManifestResourceStream("_framework/hybridwebview.js")!;
            answer = (200, ReadAll(script), "text/javascript");
        }
        else if (await View.Dispatcher.DispatchAsync(() => Intercept(request.Url, request.HttpMethod, path)) is { } intercepted)
        {
            answer = intercepted;
        }
        else if (await FileSystem.AppPackageFileExistsAsync(root + path))
        {
            using var file = await FileSystem.OpenAppPackageFileAsync(root + path);
            answer = (200, ReadAll(file), Path.GetExtension(path) switch { ".html" => "text/html", ".js" => "text/javascript", ".css" => "text/css", _ => "application/octet-stream" });
        }
        response.StatusCode = answer.Status;
        response.ContentType = answer.Type;
        await response.OutputStream.WriteAsync(answer.Bytes);
        response.Close();
    }

    /// <summary>
    /// The view's WebResourceRequested event, as the platform raises it; null when no handler took the request.
    /// MAUI's build for plain net10.0 keeps no response in the event's args (their platform part is empty
    /// there), so the body of a request the reader page's handler took is read where that handler reads
    /// it: the shown book's file, or a 404.
    /// </summary>
    private (int, byte[], string?)? Intercept(Uri uri, string method, string path)
    {
        var args = new WebViewWebResourceRequestedEventArgs(uri, method);
        (typeof(HybridWebView).GetField(nameof(HybridWebView.WebResourceRequested), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(View) as EventHandler<WebViewWebResourceRequestedEventArgs>)?.Invoke(View, args);
        if (!args.Handled) return null;
        Element? page = View;
        while (page is not null and not Page) page = page.Parent;
        var file = path.StartsWith("/epub/", StringComparison.OrdinalIgnoreCase) && page is BookViewerPage2 reader ? reader.DefaultViewModel.CurrentEpub?.ReadFile(path[6..]) : null;
        return file is { } found ? (200, found.Bytes, found.MimeType) : (404, [], null);
    }

    private async void Evaluate(EvaluateJavaScriptAsyncRequest request)
    {
        try
        {
            var socket = await _socket.Task;
            var id = Interlocked.Increment(ref _id);
            var answer = _answers[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            var command = JsonSerializer.SerializeToUtf8Bytes(new { id, method = "Runtime.evaluate", @params = new { expression = request.Script, returnByValue = true } });
            await _sending.WaitAsync();
            try { await socket.SendAsync(command, WebSocketMessageType.Text, true, default); }
            finally { _sending.Release(); }
            // As WebView2 answers: the value as JSON, null when the script threw or gave no value
            var result = (await answer.Task).GetProperty("result");
            request.SetResult(!result.TryGetProperty("exceptionDetails", out _) && result.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : null!);
        }
        catch (Exception ex)
        {
            request.TrySetException(ex);
        }
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
