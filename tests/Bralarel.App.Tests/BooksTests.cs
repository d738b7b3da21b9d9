// Books: the books page, the EPUB reader (bookviewer2) and the HTML page reader (bookviewer) through
// the real shell against a server replacement of each test's own (the tests mark and remove the
// sample book). The reader's web view is played by ReaderHandler: it records the scripts the view
// model evaluates, and the test raises the page's messages as the script would post them.
using System.Collections.Concurrent;
using Bralarel.App.Pages;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Handlers;

namespace Bralarel.App.Tests;

/// <summary>
/// Each test gets its own server and starts logged in, so the changes made to the library here
/// don't reach other tests.
/// </summary>
public sealed class BooksTests : OwnServerTestBase
{
    /// <summary>
    /// Start of the script the view model evaluates once the page reports ready; tests append the
    /// spine index, the paragraph and 18.
    /// </summary>
    const string Open = "reader.open([\"OEBPS/ch1.xhtml\",\"OEBPS/ch2.xhtml\",\"OEBPS/ch3.xhtml\"], ";

    [Fact]
    public async Task BooksPageListsByAuthorsTextAndSavedViewsAndLoadsMoreNearTheEnd()
    {
        // Adds b2 to b26, sharing b1's file and pages, which makes 26 books: one page of 20 at
        // first, then 6 more on loading more.
        lock (Library)
        {
            var b1 = Library.Books[0];
            for (var i = 2; i <= 26; i++)
            {
                Library.Books.Add(new Book { Id = $"b{i}", Title = $"Book {i}", Authors = ["Bo Writer"], FileName = b1.FileName, Length = b1.Length });
                Library.BookPages[$"b{i}"] = Library.BookPages["b1"];
            }
        }
        var books = await OpenBooksAsync();
        // Not-read is the view checked when nothing was saved.
        Assert.Equal(["not-read"], books.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
        await App.WaitForAsync(() => books.Items.Count == 20 && books.Filter.Initials.Count > 0);
        Assert.Equal(["Ada Marlowe", "Bo Writer"], books.Filter.Tags.Select(o => o.Label));
        Assert.Equal(["B", "T"], books.Filter.Initials);

        await LoadMoreAsync();
        await App.WaitForAsync(() => books.Items.Count == 26);
        Assert.Equal(26, books.Items.Select(o => o.Id).Distinct().Count());
        // A changed filter reloads from the first page, so the count drops back from 26 to 20.
        await OnUiAsync(books.FilterChanged);
        await App.WaitForAsync(() => books.Items.Count == 20);
        // Starting from 20 rows, two loads at once must end at 26 rows: the second load must not
        // add the same page again, and every list change must happen on the UI thread.
        Assert.True(await TwoLoadsAtOnceAsync(books.Items, books.LoadItemsPage));
        Assert.Equal(26, books.Items.Count);

        // The first tag is Ada Marlowe, whose only book is b1; the text filter then combines with
        // the checked tag.
        await OnUiAsync(() => { books.Filter.Tags[0].IsChecked = true; books.FilterChanged(); });
        await SettledAsync();
        Assert.Equal("b1", Assert.Single(books.Items).Id);
        await OnUiAsync(() => books.Filter.Text = "storm");
        await SettledAsync();
        Assert.Empty(books.Items);

        await OnUiAsync(() =>
        {
            books.Filter.Views.Single(o => Equals(o.Value, "not-read")).IsChecked = false;
            books.Filter.Views.Single(o => Equals(o.Value, "reading")).IsChecked = true;
            books.FilterChanged();
        });
        // The app restarts on the same data folder, so the checked views must come back from what
        // was saved on FilterChanged.
        await StartAsync();
        books = await OpenBooksAsync();
        Assert.Equal(["reading"], books.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
    }

    [Fact]
    public async Task MarkReadDropsTheRowAndMarkNotReadReloadsIt()
    {
        var books = await OpenBooksAsync();
        await App.WaitForAsync(() => books.Items.Count == 1);
        // The row commands by position: 0 opens the book, 1 marks it read, 2 marks it not read, 3
        // removes it.
        var (markRead, markNotRead) = (books.Commands[1], books.Commands[2]);
        Assert.True(markRead.IsVisibleFunc(books.Items[0]));
        Assert.False(markNotRead.IsVisibleFunc(books.Items[0]));

        await OnUiAsync(() => markRead.Action!(books.Items[0]));
        await App.WaitForAsync(() => books.Items.Count == 0);
        // Marking read sets the server's progress to 3, matching the sample book's three chapters.
        Assert.Equal(3, (await ServerBookAsync()).Progress);

        // With no view checked, read books are listed too.
        await OnUiAsync(() => { books.Filter.Views.ForEach(o => o.IsChecked = false); books.FilterChanged(); });
        await App.WaitForAsync(() => books.Items.Count == 1);
        var row = (Book)books.Items[0];
        Assert.True(markNotRead.IsVisibleFunc(row));
        await OnUiAsync(() => markNotRead.Action!(row));
        // Marking not read replaces the row with a reloaded copy, so a different instance is
        // awaited.
        await App.WaitForAsync(() => books.Items.Count == 1 && books.Items[0] != row);
        Assert.Equal(0, ((Book)books.Items[0]).Progress);
        Assert.Equal(0, (await ServerBookAsync()).Progress);
    }

    [Fact]
    public async Task RemoveAsksFirstAndRemovesOnlyWhenAccepted()
    {
        var books = await OpenBooksAsync();
        await App.WaitForAsync(() => books.Items.Count == 1);

        // The headless app answers the confirmation with no; waiting for the alert line and the
        // settling makes sure no removal was still under way before checking.
        App.AlertAnswer = false;
        await OnUiAsync(() => books.Commands[3].Action!(books.Items[0]));
        await App.WaitForLineAsync("[alert]");
        await SettledAsync();
        Assert.Single(books.Items);
        Assert.NotNull(await ServerBookAsync());

        App.AlertAnswer = true;
        await OnUiAsync(() => books.Commands[3].Action!(books.Items[0]));
        await App.WaitForAsync(() => books.Items.Count == 0);
        Assert.Null(await ServerBookAsync());
    }

    [Fact]
    public async Task EpubReaderOpensFromBooksPageDrivesTheReaderAndSavesThePositionOnLeaving()
    {
        var books = await OpenBooksAsync();
        await App.WaitForAsync(() => books.Items.Count == 1);
        await OnUiAsync(() => books.Commands[0].Action!(books.Items[0]));
        var page = await PageAsync<BookViewerPage2>("bookviewer2");
        var reader = page.DefaultViewModel;
        var view = reader.TheView!;
        // The played handler is attached on the UI thread before the page posts ready, so the open
        // script is recorded.
        var scripts = await App.InvokeAsync(() => ReaderHandler.Attach(view, App.Shell));
        await App.WaitForAsync(() => reader.CurrentEpub != null);
        Assert.Equal(["Chapter 1: The Lighthouse", "Chapter 2: The Storm", "Chapter 3: Morning"], reader.TableOfContents.Select(o => o.DisplayTitle));

        await PostAsync(view, """{"type":"ready"}""");
        // With no saved position the reader opens at spine 0, paragraph 0.
        await App.WaitForAsync(() => scripts.Contains(Open + "0, 0, 18)"));
        await PostAsync(view, Position(1, 2, 0.5));
        await App.WaitForAsync(() => reader.CurrentTocItem?.SpineIndex == 1);
        Assert.Equal(0.5, reader.CurrentProgress);

        await App.InvokeAsync(async () =>
        {
            await reader.NextPageCommand.ExecuteAsync(null);
            await reader.PreviousPageCommand.ExecuteAsync(null);
            reader.CurrentTocItem = reader.TableOfContents[2];
            reader.FontSize = 20;
        });
        await App.WaitForAsync(() => scripts.Contains("reader.setFontSize(20)"));
        // Skip(1) leaves out the open script; selecting the third table-of-contents item sends
        // goTo with spine index 2 and the anchor top.
        Assert.Equal(["reader.next()", "reader.previous()", "reader.goTo(2, \"top\")", "reader.setFontSize(20)"], scripts.Skip(1));

        await PostAsync(view, """{"type":"external","url":"https://example.org/"}""");
        // The external message is passed to the launcher, which the headless host echoes as a
        // line.
        await App.WaitForLineAsync("[launcher] https://example.org/");

        await PostAsync(view, Position(2, 1, 0.9));
        await OnUiAsync(() => reader.ExitCommand.Execute(null));
        await App.WaitForRouteAsync("//books");
        // On leaving, the last position is sent to the server; its chapter path comes from spine
        // index 2, the third path in the book's order.
        var saved = await EventuallyAsync(() => ServerPositionAsync(), o => o.SpineIndex == 2, TimeSpan.FromSeconds(1.5));
        Assert.Equal(("OEBPS/ch3.xhtml", 1), (saved.ChapterPath, saved.Paragraph));
    }

    [Theory]
    [InlineData("local", 2, 4)]
    [InlineData("server", 1, 3)]
    [InlineData("neither", 2, 0)]
    public async Task EpubReaderResumesFromTheNewerPositionOrTheLegacyProgress(string newer, int spineIndex, int paragraph)
    {
        // Worked cases: with the local position newer, its chapter path ch3 gives spine 2 with
        // paragraph 4, even though its SpineIndex says 0; with the server's newer, spine 1 with
        // paragraph 3; with neither, the legacy progress 3 gives spine 2 at paragraph 0.
        var book = await ServerBookAsync();
        if (newer != "neither")
        {
            // The storage key the view model keeps a book's position under; an UpdatedAt of now or
            // an hour ago decides which position is newer.
            BaseStateService.SetToStorage("BookViewerPage2ViewModel.Position.b1", new BookViewerPage2ViewModel.BookPosition
            {
                SpineIndex = 0, ChapterPath = "OEBPS/ch3.xhtml", Paragraph = 4, UpdatedAt = DateTimeOffset.Now.AddHours(newer == "local" ? 0 : -1)
            });
            await Client.ContentItemUpdateReadingPositionAsync("b1", new BookReadingPosition
            {
                SpineIndex = 1, ChapterPath = "OEBPS/ch2.xhtml", Paragraph = 3, UpdatedAt = DateTimeOffset.Now.AddHours(newer == "server" ? 0 : -1)
            });
        }
        else book!.Progress = 3;

        var (_, scripts) = await OpenReaderAsync(book!);
        await App.WaitForAsync(() => scripts.Contains(Open + $"{spineIndex}, {paragraph}, 18)"));
        if (newer == "local")
        {
            // The server's older position catches up with the local one.
            Assert.Equal(4, (await EventuallyAsync(ServerPositionAsync, o => o.SpineIndex == 2, TimeSpan.FromSeconds(5))).Paragraph);
        }
    }

    [Fact]
    public async Task EpubReaderKeepsPositionsLocallyProgressOnlyGrowsAndTheNewestReachesTheServerAfterQuiet()
    {
        var book = (await ServerBookAsync())!;
        var (reader, _) = await OpenReaderAsync(book);
        await App.WaitForAsync(() => reader.CurrentEpub != null);

        // Two positions back to back: the local copy keeps the last one, paragraph 1, while the
        // progress keeps its highest value, 3 from spine index 2, and doesn't drop for spine 0.
        reader.OnReaderMessage(Position(2, 5, 0.9));
        reader.OnReaderMessage(Position(0, 1, 0.1));
        await App.WaitForAsync(() => BaseStateService.GetFromStorage<BookViewerPage2ViewModel.BookPosition>("BookViewerPage2ViewModel.Position.b1")?.Paragraph == 1);
        Assert.Equal(3, book.Progress);
        // Nothing reaches the server right away; after a quiet spell only the newest position,
        // chapter one paragraph 1, is sent.
        Assert.Null((await ServerPositionAsync()).UpdatedAt);

        var sent = await EventuallyAsync(ServerPositionAsync, o => o.UpdatedAt != null, TimeSpan.FromSeconds(5));
        Assert.Equal((0, "OEBPS/ch1.xhtml", 1), (sent.SpineIndex, sent.ChapterPath, sent.Paragraph));
    }

    [Fact]
    public async Task EpubReaderDownloadsTheBookOnceAndAgainWhenTheSizeDiffers()
    {
        var book = (await ServerBookAsync())!;
        var file = new FileInfo(System.IO.Path.Combine(FileSystem.CacheDirectory, "books", "b1.epub"));
        var (reader, _) = await OpenReaderAsync(book);
        await App.WaitForAsync(() => reader.CurrentEpub != null);
        file.Refresh();
        Assert.Equal(book.MainFileSize, file.Length);

        // An unchanged size leaves the cached file untouched, shown by the old write time
        // surviving a reopen; a file of another size is downloaded again.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        file.LastWriteTimeUtc = old;
        await ReopenAsync();
        Assert.Equal(old, file.LastWriteTimeUtc);

        await File.WriteAllTextAsync(file.FullName, "partial");
        await ReopenAsync();
        Assert.Equal(book.MainFileSize, file.Length);
        Assert.True(file.LastWriteTimeUtc > old);

        // Setting the book again makes the view model load the EPUB anew; a new CurrentEpub
        // instance marks that the load ended.
        async Task ReopenAsync()
        {
            var epub = reader.CurrentEpub;
            await App.InvokeAsync(() => reader.CurrentBook = book);
            await App.WaitForAsync(() => reader.CurrentEpub != epub);
            file.Refresh();
        }
    }

    [Fact]
    public async Task PageReaderRendersPagesIntoLabelsTurnsThemAndSendsProgressAndFirstVisibleParagraph()
    {
        var book = (await ServerBookAsync())!;
        lock (Library) Library.BookPages["b1"][0] = Library.BookPages["b1"][0].Replace("<img ", "<img data-paragraph-index=\"9\" ");
        await App.InvokeAsync(() => App.Shell.GoToAsync("bookviewer", new Dictionary<string, object> { ["book"] = book }));
        var reader = (await PageAsync<BookViewerPage>("bookviewer")).DefaultViewModel;
        // A rectangle in the stack shows that the page has been rendered.
        await App.WaitForAsync(() => reader.TheStack.Children.OfType<Rectangle>().Any());
        await Task.Delay(600); // the picker's first selection may fetch and render the page once more

        var labels = await App.InvokeAsync(() => reader.TheStack.Children.OfType<Label>().ToList());
        Assert.Equal([0, 1, 2, 3, 4], labels.Select(o => (int)o.Resources["paragraphIndex"]));
        // The heading label is 1.8 times the font size: 36 at size 20, so 27 matches a size of 15.
        Assert.Equal(("Chapter 1: The Lighthouse", 27d, FontAttributes.Bold), (labels[0].Text, labels[0].FontSize, labels[0].FontAttributes));
        var image = await App.InvokeAsync(() => reader.TheStack.Children.OfType<Image>().Single());
        using (var png = await ((StreamImageSource)image.Source).Stream(default))
        {
            // 0x89 is the first byte of the PNG signature, so the image stream holds a PNG.
            Assert.Equal(0x89, png.ReadByte());
        }

        // The platform's layout and scrolling: paragraphs 100 apart, scrolled past the first three.
        await OnUiAsync(() =>
        {
            ((IView)reader.TheScrollView).Arrange(new Rect(0, 0, 400, 600));
            // Labels sit 100 apart; at offset 250 the label for paragraph 2, spanning 200 to 290,
            // still shows, so it is the first visible one sent for page 1.
            for (var i = 0; i < labels.Count; i++) ((IView)labels[i]).Arrange(new Rect(0, i * 100, 400, 90));
            ((IScrollView)reader.TheScrollView).VerticalOffset = 250;
        });
        await EventuallyAsync(() => Client.ContentItemPageAsync("b1", 1), o => o.FirstVisibleParagraph == 2, TimeSpan.FromSeconds(5));

        await App.InvokeAsync(() => reader.FontSize = 20);
        await App.WaitForAsync(() => reader.TheStack.Children.OfType<Label>().FirstOrDefault()?.FontSize == 36);
        // A view model taken from the container reads the new size as well.
        Assert.Equal(20, Get<BookViewerPageViewModel>().FontSize);

        // The offset is reset before turning, and page 2 starts with the Storm chapter; turning
        // sets the server's progress to the page number.
        await OnUiAsync(() => { ((IScrollView)reader.TheScrollView).VerticalOffset = 0; reader.NextPage(); });
        await App.WaitForAsync(() => reader.CurrentPage.PageNumber == 2 && reader.TheStack.Children.OfType<Label>().First().Text.Contains("Storm"));
        Assert.Equal(2, (await ServerBookAsync())!.Progress);
        await OnUiAsync(reader.PreviousPage);
        await App.WaitForAsync(() => reader.CurrentPage.PageNumber == 1);
        // Picker index 2 is page 3, which sets the progress to 3.
        await App.InvokeAsync(() => Find<Picker>().SelectedIndex = 2);
        await App.WaitForAsync(() => reader.CurrentPage.PageNumber == 3);
        Assert.Equal(3, (await ServerBookAsync())!.Progress);
    }

    /// <summary>
    /// A new client each time, carrying the app's current API key, so the calls act as the
    /// logged-in user.
    /// </summary>
    private BookLibraryClient Client => new(Server.Url, new HttpClient()) { ApiKey = Get<GlobalStateService>().ApiKey };

    /// <summary>
    /// Null once the book has been removed from the server.
    /// </summary>
    private async Task<Book?> ServerBookAsync() => (await Client.ContentItemsListAsync(id: "b1")).CurrentPage.SingleOrDefault();

    private Task<BookReadingPosition> ServerPositionAsync() => Client.ContentItemReadingPositionAsync("b1");

    /// <summary>
    /// Invariant culture writes 0.5 with a dot, as JSON needs, whatever the current culture.
    /// </summary>
    private static string Position(int spineIndex, int paragraph, double progress) =>
        $$"""{"type":"position","spineIndex":{{spineIndex}},"paragraph":{{paragraph}},"progress":{{progress.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}""";

    private async Task<BooksPageViewModel> OpenBooksAsync()
    {
        await App.WaitForRouteAsync("//home");
        return (await OpenAsync<BooksPage>("//books")).DefaultViewModel;
    }

    /// <summary>A reader view model (as the page gets it) on a played web view, told the page is ready.</summary>
    private Task<(BookViewerPage2ViewModel, ConcurrentQueue<string>)> OpenReaderAsync(Book book) => App.InvokeAsync(() =>
    {
        var reader = Get<BookViewerPage2ViewModel>();
        var scripts = ReaderHandler.Attach(reader.TheView = new HybridWebView(), App.Shell);
        reader.CurrentBook = book;
        reader.OnReaderMessage("""{"type":"ready"}""");
        return (reader, scripts);
    });

    /// <summary>A message from the reader's script, as the HybridWebView bridge delivers it.</summary>
    private Task PostAsync(HybridWebView view, string message) => OnUiAsync(() => ((IHybridWebView)view).RawMessageReceived(message));

    /// <summary>
    /// Polls every 50 ms until the condition holds or the time is up; get runs at least once, and
    /// the last value is asserted, so a timeout fails the test.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T>> get, Func<T, bool> condition, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        T value;
        while (!condition(value = await get()) && DateTime.UtcNow < end) await Task.Delay(50);
        Assert.True(condition(value), $"not met within {timeout}");
        return value;
    }

    /// <summary>Plays the web view's platform part: the scripts evaluated in it are recorded.</summary>
    private sealed class ReaderHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, IViewHandler>(), new CommandMapper<IView, IViewHandler>
    {
        [nameof(IHybridWebView.EvaluateJavaScriptAsync)] = (handler, _, args) =>
        {
            var request = (EvaluateJavaScriptAsyncRequest)args!;
            ((ReaderHandler)handler).Scripts.Enqueue(request.Script);
            request.SetResult(null!);
        }
    })
    {
        private ConcurrentQueue<string> Scripts { get; } = new();

        public static ConcurrentQueue<string> Attach(HybridWebView view, Shell shell)
        {
            var handler = new ReaderHandler();
            // The handler takes its MAUI context from the shell's handler, as there is no native
            // view of its own.
            handler.SetMauiContext(shell.Handler!.MauiContext!);
            view.Handler = handler;
            return handler.Scripts;
        }

        // A plain object stands for the platform view; nothing is drawn.
        protected override object CreatePlatformView() => new();
    }
}
