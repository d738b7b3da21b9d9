/*
 * Drives an EPUB reader hosted in a HybridWebView. Setting CurrentBook caches the book file, opens
 * it and picks a resume position from device storage, the server or the book's old progress value.
 * The view model talks to the JavaScript reader only by evaluating "reader.*" scripts, and only
 * after the page has sent a "ready" message. Page turns come back as "position" messages. Each
 * position is saved on the device at once and queued for the server, where a throttled Rx subject
 * sends only the latest one after two quiet seconds.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using NLog;

namespace Bralarel.App.Pages;

internal partial class BookViewerPage2ViewModel : ObservableObject
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// SpineIndex indexes ReadingOrder, and ChapterPath is the entry at that index, used to find
    /// the chapter again if the index no longer matches. UpdatedAt decides which copy wins between
    /// device and server.
    /// </summary>
    internal sealed class BookPosition
    {
        public int SpineIndex { get; set; }
        public string? ChapterPath { get; set; }
        public int Paragraph { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
    }

    /// <summary>
    /// Assigned from outside; while it is null, reader scripts are dropped.
    /// </summary>
    internal HybridWebView? TheView { get; set; }
    internal LocalEpubBook? CurrentEpub { get; private set; }
    private Book? _currentBook;
    public Book? CurrentBook
    {
        get => _currentBook;
        // Starts OpenBookAsync without awaiting it; errors are caught and reported inside it.
        // Assigning the same book again reopens it.
        set
        {
            _currentBook = value;
            OnPropertyChanged(nameof(CurrentBook));
            _ = OpenBookAsync(value);
        }
    }
    [ObservableProperty] private List<EpubTocItem> _tableOfContents = [];
    [ObservableProperty] private EpubTocItem? _currentTocItem;
    /// <summary>
    /// Only a selection made by the user moves the reader. _syncingTocItem is raised while the code
    /// itself sets CurrentTocItem, so following the reader does not jump back to the chapter start.
    /// The anchor is JSON-serialized to form a valid JS string or null literal.
    /// </summary>
    partial void OnCurrentTocItemChanged(EpubTocItem? value)
    {
        if (!_syncingTocItem && value != null)
        {
            _ = InvokeReaderAsync($"reader.goTo({value.SpineIndex}, {JsonSerializer.Serialize(value.Anchor)})");
        }
    }
    [ObservableProperty] private double _currentProgress;
    public float FontSize
    {
        get => _fontSize;
        set
        {
            if (_fontSize != value)
            {
                _fontSize = value;
                BaseStateService.SetToStorage(nameof(BookViewerPage2ViewModel) + "." + nameof(FontSize), _fontSize);
                OnPropertyChanged(nameof(FontSize));
                // The invariant culture keeps a dot as separator: 18.5 stays "18.5" instead of
                // "18,5", which JS would read as two arguments.
                _ = InvokeReaderAsync($"reader.setFontSize({_fontSize.ToString(CultureInfo.InvariantCulture)})");
            }
        }
    }

    // Private fields
    private float _fontSize = 18f;
    private BookPosition _position = new();
    private bool _readerReady;
    private bool _syncingTocItem;
    /// <summary>
    /// Incremented by each open; a slower earlier open compares against it and discards its result.
    /// </summary>
    private int _openVersion;
    /// <summary>
    /// Guards the pending position and its book id, which are written by position updates and read
    /// by the flush that the throttle triggers.
    /// </summary>
    private readonly Lock _unsentPositionLock = new();
    private BookPosition? _unsentPosition;
    private string? _unsentPositionBookId;
    private readonly Subject<Unit> _positionChangedSubject = new();
    private readonly GlobalStateService _globalStateService;
    private readonly HttpClient _httpClient = new();
    private readonly BookLibraryClient _bookLibraryClient;
    private readonly IMessenger _messenger;
    private readonly Cloud.Dralenex.Shared.Maui.Services.IsWorkingService _isWorkingService;

    public BookViewerPage2ViewModel(
        GlobalStateService globalStateService,
        IMessenger messenger,
        Cloud.Dralenex.Shared.Maui.Services.IsWorkingService isWorkingService)
    {
        _globalStateService = globalStateService;
        _messenger = messenger;
        _isWorkingService = isWorkingService;

        _bookLibraryClient = new BookLibraryClient(_globalStateService.ServerUrl, _httpClient)
        {
            ApiKey = _globalStateService.ApiKey
        };

        // Reads the persisted font size, passing the current default as fallback.
        _fontSize = BaseStateService.GetFromStorage(nameof(BookViewerPage2ViewModel) + "." + nameof(FontSize), _fontSize);

        // Send positions to the server once no newer one came for 2 seconds
        _positionChangedSubject.Throttle(TimeSpan.FromSeconds(2))
            .Subscribe(async _ => await FlushPositionAsync());
    }

    // Commands
    [RelayCommand]
    public async Task NextPage()
    {
        await InvokeReaderAsync("reader.next()");
    }

    [RelayCommand]
    public async Task PreviousPage()
    {
        await InvokeReaderAsync("reader.previous()");
    }

    [RelayCommand]
    public void Exit()
    {
        // Navigation is posted to the main thread; "../" pops back one level in the Shell route.
        MainThread.BeginInvokeOnMainThread(async () => 
        {
            await Shell.Current.GoToAsync("../");
        });
    }

    // Page operations
    private async Task OpenBookAsync(Book? book)
    {
        if (book == null)
        {
            return;
        }
        var openVersion = ++_openVersion;

        try
        {
            LocalEpubBook epub;
            BookPosition? remotePosition;
            // The busy indicator covers download, parsing and the server lookup, and ends before
            // the results are applied.
            using (_isWorkingService.GetWorkingScope())
            {
                var filePath = await EnsureDownloadedAsync(book);
                epub = await Task.Run(() => LocalEpubBook.OpenAsync(filePath));
                remotePosition = await GetFromServerAsync(book);
            }

            // Another book was opened in the meantime
            if (openVersion != _openVersion)
            {
                epub.Dispose();
                return;
            }

            // The new book is published before the old one is disposed, so CurrentEpub never
            // points at a disposed book.
            var oldEpub = CurrentEpub;
            CurrentEpub = epub;
            oldEpub?.Dispose();

            // Resuming position: prefer the most recent among local and server ones
            var localPosition = GetFromStorage(book);

            // Example: remote at 10:05 and local at 10:00 selects remote. Local at 10:05 with
            // remote at 10:00 or missing selects local and pushes it to the server. A local
            // position without UpdatedAt is used but not pushed. With neither, the legacy progress
            // is used.
            if (IsNewer(remotePosition, localPosition))
            {
                _position = remotePosition!;
            }
            else if (localPosition != null)
            {
                _position = localPosition;
                // Advance the server position if it is behind
                if (IsNewer(localPosition, remotePosition))
                {
                    QueuePositionForServer(book, localPosition);
                }
            }
            else
            {
                _position = GetFromLegacyProgress(book, epub);
            }
            _position.SpineIndex = ResolveSpineIndex(epub, _position);

            // UI-bound state changes on the main thread. If the reader is not ready yet,
            // ShowInReaderAsync does nothing and the "ready" message opens the book later.
            MainThread.BeginInvokeOnMainThread(async () => 
            {
                CurrentProgress = 0;
                _syncingTocItem = true;
                TableOfContents = epub.TableOfContents;
                CurrentTocItem = null;
                _syncingTocItem = false;
                await ShowInReaderAsync();
            });
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"Error while opening book {book.Id}");
            await NotificationHelper.ShowToast("messages.errorWhileRenderingBookPage");
        }
    }

    private async Task<string> EnsureDownloadedAsync(Book book)
    {
        var folder = Path.Combine(FileSystem.CacheDirectory, "books");
        Directory.CreateDirectory(folder);
        var filePath = Path.Combine(folder, book.Id + ".epub");

        // Already written entirely (checked on the size, which comes from server metadata)
        var file = new FileInfo(filePath);
        // If the server gave no size, any existing file is accepted. Example: expected 1,200,000
        // bytes but 800,000 on disk causes a new download.
        if (file.Exists && (book.MainFileSize == null || book.MainFileSize == file.Length))
        {
            return filePath;
        }

        // The download goes to a side file and then overwrites the cache file, so an interrupted
        // download never passes the check above.
        var downloadPath = filePath + ".download";
        using (var response = await _bookLibraryClient.ContentItemDownloadAsync(book.Id))
        await using (var fs = File.Create(downloadPath))
        {
            await response.Stream.CopyToAsync(fs);
        }
        // Atomic replace: a partially downloaded copy is never used as cache
        File.Move(downloadPath, filePath, true);

        return filePath;
    }

    private async Task ShowInReaderAsync()
    {
        // Called both after opening and on "ready"; only the call made once both are done reaches
        // the reader. The reading order goes in as a JSON array literal.
        if (!_readerReady || CurrentEpub == null)
        {
            return;
        }
        var readingOrder = JsonSerializer.Serialize(CurrentEpub.ReadingOrder);
        await InvokeReaderAsync($"reader.open({readingOrder}, {_position.SpineIndex}, {_position.Paragraph}, {_fontSize.ToString(CultureInfo.InvariantCulture)})");
    }

    private static string PositionStorageKey(Book book) => nameof(BookViewerPage2ViewModel) + ".Position." + book.Id;

    // The full position (chapter path and paragraph), kept on the device
    private static BookPosition? GetFromStorage(Book book) => BaseStateService.GetFromStorage<BookPosition?>(PositionStorageKey(book));

    // The position saved on the server, which can make it possible to resume the book on another device
    private async Task<BookPosition?> GetFromServerAsync(Book book)
    {
        try
        {
            // Failures are logged and treated as no remote position, so a book still opens offline
            // from local or legacy data. Positions without UpdatedAt are discarded because they
            // cannot be compared.
            var position = await _bookLibraryClient.ContentItemReadingPositionAsync(book.Id);
            if (position?.UpdatedAt != null)
            {
                return new BookPosition
                {
                    SpineIndex = position.SpineIndex,
                    ChapterPath = position.ChapterPath,
                    Paragraph = position.Paragraph,
                    UpdatedAt = position.UpdatedAt
                };
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, $"Reading position of book {book.Id} not available from server");
        }
        return null;
    }

    // true if the first position is newer than the second one
    private static bool IsNewer(BookPosition? position, BookPosition? other) => position?.UpdatedAt != null && (other == null || other.UpdatedAt == null || position.UpdatedAt > other.UpdatedAt);

    /// <summary>
    /// ChapterPath is looked up first, ignoring case, so a saved position stays on its chapter even
    /// if indexes differ. Otherwise the index is clamped: 42 in a 30-entry order gives 29, and an
    /// empty order gives 0.
    /// </summary>
    private static int ResolveSpineIndex(LocalEpubBook epub, BookPosition position)
    {
        if (!string.IsNullOrEmpty(position.ChapterPath))
        {
            var spineIndex = epub.ReadingOrder.FindIndex(o => string.Equals(o, position.ChapterPath, StringComparison.OrdinalIgnoreCase));
            if (spineIndex >= 0)
            {
                return spineIndex;
            }
        }
        return Math.Clamp(position.SpineIndex, 0, Math.Max(epub.ReadingOrder.Count - 1, 0));
    }

    // Position derived from the old progress (1-based index of the top-level chapter), used when no position was saved
    private static BookPosition GetFromLegacyProgress(Book book, LocalEpubBook epub)
    {
        // Progress 3 gives index 2 and the spine index of the third top-level TOC entry. Progress
        // 0 or out-of-range values start at spine 0. The cast truncates fractions.
        var chapterIndex = (int)book.Progress - 1;
        return new BookPosition
        {
            SpineIndex = chapterIndex >= 0 && chapterIndex < epub.TopLevelTocSpineIndexes.Count ? epub.TopLevelTocSpineIndexes[chapterIndex] : 0,
            Paragraph = 0
        };
    }

    private void UpdatePosition(int spineIndex, int paragraph, double progress)
    {
        // ChapterPath is null when the index lies outside ReadingOrder. UpdatedAt uses the device
        // clock, and these timestamps are compared with server ones when resuming.
        _position = new BookPosition { SpineIndex = spineIndex, ChapterPath = CurrentEpub != null && spineIndex >= 0 && spineIndex < CurrentEpub.ReadingOrder.Count ? CurrentEpub.ReadingOrder[spineIndex] : null, Paragraph = paragraph, UpdatedAt = DateTimeOffset.Now };

        if (CurrentBook != null)
        {
            BaseStateService.SetToStorage(PositionStorageKey(CurrentBook), _position);
            QueuePositionForServer(CurrentBook, _position);

            // Progress only grows: reaching spine 4 (chapter 5) with Progress 3 sets 5 and
            // broadcasts an update, while going back to chapter 2 leaves it at 5.
            var chapterNumber = spineIndex + 1;
            if (chapterNumber > CurrentBook.Progress)
            {
                CurrentBook.Progress = chapterNumber;
                _messenger.Send(new ItemEventMessage<Book>(CurrentBook, ItemEventType.Update));
            }
        }

        CurrentProgress = progress;
        // Takes the last TOC entry, in list order, at or before the spine index. With entries at
        // 0, 3 and 7, spine 5 selects the entry at 3. Before the first entry it gives null.
        var tocItem = TableOfContents.LastOrDefault(o => o.SpineIndex <= spineIndex);
        if (tocItem != CurrentTocItem)
        {
            _syncingTocItem = true;
            CurrentTocItem = tocItem;
            _syncingTocItem = false;
        }
    }

    // The most up to date position is sent to the server once no newer one came for 2 seconds:
    // only the last one matters, and a few dropped samples if the app is killed are acceptable
    private void QueuePositionForServer(Book book, BookPosition position)
    {
        // Overwrites any pending position, so only the latest is sent. The book id is stored with
        // it, so a flush after switching books still targets the right book.
        lock (_unsentPositionLock)
        {
            _unsentPosition = position;
            _unsentPositionBookId = book.Id;
        }
        // Each signal restarts the two-second throttle window.
        _positionChangedSubject.OnNext(Unit.Default);
    }

    internal async Task FlushPositionAsync()
    {
        BookPosition? position;
        string? bookId;
        // Taking and clearing the pending position under the lock lets at most one flush send it.
        // A failed send is logged and the position is dropped, not requeued.
        lock (_unsentPositionLock)
        {
            position = _unsentPosition;
            bookId = _unsentPositionBookId;
            _unsentPosition = null;
        }
        if (position == null)
        {
            return;
        }

        try
        {
            await _bookLibraryClient.ContentItemUpdateReadingPositionAsync(bookId!, new BookReadingPosition
            {
                SpineIndex = position.SpineIndex,
                ChapterPath = position.ChapterPath,
                Paragraph = position.Paragraph,
                UpdatedAt = position.UpdatedAt
            });
        }
        catch (Exception ex)
        {
            _log.Warn(ex, $"Reading position of book {bookId} not sent to server");
        }
    }

    // Binding for the JS part
    internal void OnReaderMessage(string message)
    {
        // Messages are handled on the main thread. Malformed JSON or missing properties are
        // logged, and unknown types are ignored.
        MainThread.BeginInvokeOnMainThread(async () => 
        {
            try
            {
                using var json = JsonDocument.Parse(message);
                var root = json.RootElement;
                switch (root.GetProperty("type").GetString())
                {
                    // The reader can now accept scripts, so the current book is opened if one is
                    // loaded.
                    case "ready":
                        _readerReady = true;
                        await ShowInReaderAsync();
                        break;
                    case "position":
                        UpdatePosition(
                            root.GetProperty("spineIndex").GetInt32(),
                            root.GetProperty("paragraph").GetInt32(),
                            root.GetProperty("progress").GetDouble());
                        break;
                    // Links leaving the book open in the system launcher.
                    case "external":
                        await Launcher.OpenAsync(root.GetProperty("url").GetString()!);
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Error while handling reader message {message}");
            }
        });
    }

    private async Task InvokeReaderAsync(string script)
    {
        // Scripts sent before "ready" are dropped, so an early font size change is only persisted;
        // reader.open passes it along later. Script errors are logged, not thrown.
        if (!_readerReady || TheView == null)
        {
            return;
        }
        try
        {
            await MainThread.InvokeOnMainThreadAsync(() => TheView.EvaluateJavaScriptAsync(script));
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"Error while invoking reader script {script}");
        }
    }
}
