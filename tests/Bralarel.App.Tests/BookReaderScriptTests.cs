// The EPUB reader's page (Bralarel.App/src/Resources/Raw/bookviewer) in headless Chromium, driven
// through the DevTools protocol. The test serves the page and two chapters on loopback and plays the
// HybridWebView bridge: SendRawMessage collects the messages in window.sent.
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using HeadlessHost;
using Xunit.Abstractions;

namespace Bralarel.App.Tests;

public sealed class BookReaderScriptTests : IDisposable
{
    /// <summary>
    /// Served as _framework/hybridwebview.js in place of the real bridge: every message the page
    /// posts is parsed and pushed to window.sent, which WaitForMessagesAsync drains.
    /// </summary>
    const string Bridge = "window.sent = []; window.HybridWebView = { SendRawMessage: m => window.sent.push(JSON.parse(m)) };";
    /// <summary>
    /// Thirty paragraphs per chapter: in the 500 by 400 window this spans several pages, which the
    /// paging loop and the checks on the 20th paragraph rely on.
    /// </summary>
    static readonly string Filler = string.Concat(Enumerable.Range(0, 30).Select(i => $"<p>Paragraph {i} of a chapter long enough to need several pages in a small window.</p>"));
    /// <summary>
    /// Keys are the paths the listener serves under epub/. Chapter two carries an external link, an
    /// in-book link with id back to one.xhtml, and the heading with id sec that goTo aims at.
    /// </summary>
    static readonly Dictionary<string, string> Chapters = new()
    {
        ["c/one.xhtml"] = $"<h1>One</h1>{Filler}",
        ["c/two.xhtml"] = $"<h1>Two</h1><p><a href=\"https://example.org/x\">out</a> <a id=\"back\" href=\"one.xhtml\">back</a></p>{Filler}<h2 id=\"sec\">Section</h2><p>End.</p>",
    };

    private readonly HttpListener _listener = new();
    private readonly string _profile = Directory.CreateTempSubdirectory("chromium-").FullName;
    private Process? _chromium;
    private ClientWebSocket? _socket;
    /// <summary>
    /// Request id counter for the DevTools protocol; EvalAsync pairs each answer to its request
    /// through it.
    /// </summary>
    private int _id;

    [Fact]
    public async Task ReaderPostsReadyAndPositionsWhilePagingAcrossChapters()
    {
        await StartAsync();
        await WaitForMessagesAsync("ready");

        const string order = "[\"c/one.xhtml\", \"c/two.xhtml\"]";
        // The same argument order the view model uses in BooksTests: spine index 0, then paragraph
        // 20. A page holds several paragraphs, so the reported paragraph may be anything from 1 to
        // 20 as long as the 20th is on screen.
        await EvalAsync($"reader.open({order}, 0, 20, 18)");
        var opened = (await WaitForMessagesAsync("position")).Last();
        Assert.Equal(0, opened.GetProperty("spineIndex").GetInt32());
        Assert.InRange(opened.GetProperty("paragraph").GetInt32(), 1, 20);
        Assert.True(await IsOnScreenAsync("#content p:nth-of-type(20)"));

        // Changing the font size lays the chapter out again; the reader must keep the same
        // paragraph in view rather than the same page number.
        await EvalAsync("reader.setFontSize(30)");
        Assert.InRange((await WaitForMessagesAsync("position")).Last().GetProperty("paragraph").GetInt32(), 1, 20);
        Assert.True(await IsOnScreenAsync("#content p:nth-of-type(20)"));

        JsonElement position;
        var turns = 0;
        // Turns pages until the reported position leaves chapter one; the 50-turn cap ends the
        // loop so a reader that never crosses fails on the assertions below instead of hanging.
        do
        {
            await EvalAsync("reader.next()");
            position = (await WaitForMessagesAsync("position")).Last();
        } while (position.GetProperty("spineIndex").GetInt32() == 0 && ++turns < 50);
        Assert.Equal(1, position.GetProperty("spineIndex").GetInt32());
        Assert.Equal(0, position.GetProperty("paragraph").GetInt32());
        Assert.InRange(position.GetProperty("progress").GetDouble(), 0.5, 1);

        // Going back from the first page of chapter two lands on the last page of chapter one, not
        // its first: a paragraph past 20, with progress 0.5.
        await EvalAsync("reader.previous()");
        position = (await WaitForMessagesAsync("position")).Last();
        Assert.Equal(0, position.GetProperty("spineIndex").GetInt32());
        Assert.True(position.GetProperty("paragraph").GetInt32() > 20);
        Assert.Equal(0.5, position.GetProperty("progress").GetDouble());

        await EvalAsync("reader.goTo(1, 'sec')");
        Assert.Equal(1, (await WaitForMessagesAsync("position")).Last().GetProperty("spineIndex").GetInt32());
        Assert.True(await IsOnScreenAsync("#sec"));

        // A link to another site is not followed; the page posts an external message with its URL
        // instead.
        await EvalAsync("document.querySelector('#content a[href^=\"https:\"]').click()");
        Assert.Equal("https://example.org/x", (await WaitForMessagesAsync("external")).Single().GetProperty("url").GetString());

        // The relative link one.xhtml resolves against c/two.xhtml to c/one.xhtml, so the reader
        // returns to spine 0 at its first paragraph.
        await EvalAsync("document.getElementById('back').click()");
        position = (await WaitForMessagesAsync("position")).Last();
        Assert.Equal((0, 0), (position.GetProperty("spineIndex").GetInt32(), position.GetProperty("paragraph").GetInt32()));
    }

    /// <summary>
    /// CallerFilePath gives this source file's path at compile time, so the reader's files are read
    /// from the source tree and not the build output.
    /// </summary>
    private async Task StartAsync([CallerFilePath] string source = "")
    {
        var root = Path.Combine(Path.GetDirectoryName(source)!, "../../Bralarel.App/src/Resources/Raw/bookviewer");
        var port = ChromiumWebViewHandler.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // Runs until Stop: it answers each request in turn with the reader's two files from disk,
        // the fake bridge, a chapter wrapped in an XHTML document, or 404 for anything else.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                // For example, epub/c/two.xhtml becomes c/two.xhtml after path[5..] and is looked
                // up in Chapters.
                var (body, type) = path switch
                {
                    "index.html" or "reader.js" => (File.ReadAllText(Path.Combine(root, path)), path.EndsWith(".js") ? "text/javascript" : "text/html"),
                    "_framework/hybridwebview.js" => (Bridge, "text/javascript"),
                    _ when path.StartsWith("epub/") && Chapters.TryGetValue(path[5..], out var chapter) =>
                        ($"<?xml version=\"1.0\"?><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>c</title></head><body>{chapter}</body></html>", "application/xhtml+xml"),
                    _ => (null, null),
                };
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentType = type;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
                context.Response.Close();
            }
        });

        (_chromium, _socket) = await ChromiumWebViewHandler.StartChromiumAsync($"http://127.0.0.1:{port}/index.html", _profile, "500,400");
    }

    /// <summary>Evaluates an expression in the page (awaiting a promise) and returns its value.</summary>
    private async Task<JsonElement> EvalAsync(string expression)
    {
        // Each call gets a fresh id; events and answers to other ids that arrive first are read
        // and dropped by the loop below.
        var id = ++_id;
        var request = JsonSerializer.Serialize(new { id, method = "Runtime.evaluate", @params = new { expression, awaitPromise = true, returnByValue = true } });
        await _socket!.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, default);
        // A WebSocket message may come in several receives: they are appended until EndOfMessage
        // before parsing.
        var buffer = new byte[1 << 16];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, default);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var answer = JsonDocument.Parse(message.ToArray()).RootElement;
            if (answer.TryGetProperty("id", out var answerId) && answerId.GetInt32() == id)
            {
                var value = answer.GetProperty("result");
                // An exception thrown in the page fails the test with its details instead of
                // returning a value.
                Assert.False(value.TryGetProperty("exceptionDetails", out var error), error.ToString());
                // Clone keeps the value usable on its own; an expression without a value gives the
                // default element.
                return value.GetProperty("result").TryGetProperty("value", out var v) ? v.Clone() : default;
            }
        }
    }

    /// <summary>Waits for the page's messages of a type and takes them (and any before them) out of window.sent.</summary>
    private async Task<List<JsonElement>> WaitForMessagesAsync(string type)
    {
        // Up to 100 polls 50 ms apart, about five seconds plus the evaluation time, before giving
        // up.
        for (var i = 0; i < 100; i++)
        {
            // splice(0) empties window.sent only when a message of the wanted type is present; any
            // messages of other types taken with it are dropped by the filter below.
            var messages = (await EvalAsync($"window.sent?.some(m => m.type === '{type}') ? window.sent.splice(0) : []")).EnumerateArray().ToList();
            if (messages.Count > 0) return messages.Where(o => o.GetProperty("type").GetString() == type).ToList();
            await Task.Delay(50);
        }
        throw new TimeoutException($"No '{type}' message came.");
    }

    /// <summary>
    /// Compares only left edges, with 1 pixel of slack: an element on another page lies outside the
    /// content box horizontally. A selector that matches nothing throws in the page and so fails
    /// through EvalAsync.
    /// </summary>
    private async Task<bool> IsOnScreenAsync(string selector) => (await EvalAsync(
        $"(() => {{ const c = document.getElementById('content').getBoundingClientRect(); const r = document.querySelector('{selector}').getClientRects()[0]; return r.left >= c.left - 1 && r.left < c.right; }})()")).GetBoolean();

    /// <summary>
    /// The browser is killed with its child processes and given up to five seconds to exit, so its
    /// profile folder is released before it is deleted; a folder still in use is left behind.
    /// </summary>
    public void Dispose()
    {
        _socket?.Dispose();
        if (_chromium is { HasExited: false }) _chromium.Kill(true);
        _chromium?.WaitForExit(5000);
        if (_listener.IsListening) _listener.Stop();
        try { Directory.Delete(_profile, true); } catch (IOException) { }
    }
}
