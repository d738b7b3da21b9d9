using VersOne.Epub;

namespace Bralarel.App.Services;

/// <summary>One entry of a book's table of contents: the spine index of its chapter and the anchor in it.</summary>
internal record EpubTocItem(string DisplayTitle, int SpineIndex, string? Anchor);

/// <summary>
/// A downloaded EPUB opened for the reader: the reading order (chapter paths inside the book), the
/// table of contents, the spine indexes of the top-level chapters, and the book's files by path.
/// </summary>
internal sealed class LocalEpubBook : IDisposable
{
    private readonly EpubBookRef _book;

    private LocalEpubBook(EpubBookRef book, List<string> readingOrder, List<EpubTocItem> tableOfContents, List<int> topLevelTocSpineIndexes)
    {
        _book = book;
        ReadingOrder = readingOrder;
        TableOfContents = tableOfContents;
        TopLevelTocSpineIndexes = topLevelTocSpineIndexes;
    }

    public List<string> ReadingOrder { get; }

    public List<EpubTocItem> TableOfContents { get; }

    public List<int> TopLevelTocSpineIndexes { get; }

    public static async Task<LocalEpubBook> OpenAsync(string filePath)
    {
        var book = await EpubReader.OpenBookAsync(filePath);
        try
        {
            var readingOrder = (await book.GetReadingOrderAsync()).Select(o => o.FilePath).ToList();
            var tableOfContents = new List<EpubTocItem>();
            var topLevel = new List<int>();

            // Entries whose chapter is not in the reading order are skipped; their children are kept.
            void Add(IEnumerable<EpubNavigationItemRef> items, bool isTopLevel)
            {
                foreach (var item in items)
                {
                    var spineIndex = readingOrder.FindIndex(o => string.Equals(o, item.Link?.ContentFilePath, StringComparison.OrdinalIgnoreCase));
                    if (spineIndex >= 0)
                    {
                        tableOfContents.Add(new EpubTocItem(item.Title, spineIndex, item.Link!.Anchor));
                        if (isTopLevel) topLevel.Add(spineIndex);
                    }

                    Add(item.NestedItems, false);
                }
            }

            Add(await book.GetNavigationAsync() ?? [], true);
            return new LocalEpubBook(book, readingOrder, tableOfContents, topLevel);
        }
        catch
        {
            book.Dispose();
            throw;
        }
    }

    /// <summary>The bytes and MIME type of a file inside the book; null when there is none.</summary>
    public (byte[] Bytes, string MimeType)? ReadFile(string path)
    {
        lock (_book)
        {
            return _book.Content.AllFiles.TryGetLocalFileRefByFilePath(path, out var file)
                ? (file.ReadContentAsBytes(), file.ContentMimeType)
                : null;
        }
    }

    public void Dispose()
    {
        lock (_book) _book.Dispose();
    }
}
