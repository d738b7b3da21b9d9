/*
 * Shows one book page at a time as a scrolling stack of views, fetching pages from the library
 * server and sending the reading position back to it. Setting CurrentBook or running any
 * navigation command pushes a page index into a subject. After 100 ms of quiet, that index's page
 * is loaded, recorded as the book's progress, broadcast as an update and rebuilt into views from
 * its HTML. Scroll events pass through a 200 ms throttle that updates the progress value and sends
 * the first visible paragraph to the server. The page must set TheStack and TheScrollView before a
 * page renders, because rendering and scroll handling read them directly.
 */
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using HtmlAgilityPack;
using Microsoft.Maui.Controls.Shapes;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Web;

namespace Bralarel.App.Pages;

/// <summary>
///  View model of the book viewer page.
/// </summary>
internal partial class BookViewerPageViewModel : ObservableObject
{
    #region Private fields
    /// <summary>
    /// Backing field for CurrentBook, whose setter also builds the page list and starts navigation.
    /// </summary>
    private Book _currentBook;

    private float _fontSize = 15;

    /// <summary>
    /// Transparent rectangle, one viewport tall, added after each rendered page so the last
    /// paragraph can scroll to the top and NextPage can tell when the page's end is in view.
    /// </summary>
    private Rectangle _filler;
    #endregion

    #region Fields
    private readonly GlobalStateService _globalStateService;
    private readonly BookLibraryClient _bookLibraryClient;
    private readonly IMessenger _messenger;
    private readonly IsWorkingService _isWorkingService;

    /// <summary>
    /// Feeds scroll events to the 200 ms throttle set up in the constructor.
    /// </summary>
    private Subject<ScrolledEventArgs> _scrollViewScrolledSubject = new();

    private Subject<int> _goToPageSubject { get; } = new();

    /// <summary>
    /// Strips img tags from label text, since images are rendered as separate Image views.
    /// </summary>
    private Regex _removeImgTagRegex = ImgTagRegex();
    private readonly HttpClient _httpClient = new();
    #endregion

    #region Controls
    internal VerticalStackLayout TheStack { get; set; }
    internal ScrollView TheScrollView { get; set; }
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance in the <see cref="BookViewerPageViewModel"/> class.
    /// </summary>
    public BookViewerPageViewModel(
        GlobalStateService globalStateService,
        IMessenger messenger,
        IsWorkingService isWorkingService)
    {
        // Throttle passes on only the last index after 100 ms with no new one, so GoToPage(4),
        // GoToPage(5) and GoToPage(6) in quick succession load index 6 only.
        _goToPageSubject.Throttle(TimeSpan.FromMilliseconds(100))
            .Subscribe(async i => await GoToPageAsync(i));

        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;
        _messenger = messenger;

        // Server address and API key are read once here, so later changes in global state don't
        // reach this client.
        _bookLibraryClient = new(_globalStateService.ServerUrl, _httpClient)
        {
            ApiKey = _globalStateService.ApiKey
        };

        _scrollViewScrolledSubject
            .Throttle(TimeSpan.FromMilliseconds(200))
            .Subscribe((args) =>
            {
                // Scrollable distance: content 3000 tall in an 800 tall view gives endY 2200, and
                // ScrollY 1100 then gives progress 0.5. When the content fits in the view,
                // progress keeps its last value.
                double endY = TheScrollView.ContentSize.Height - TheScrollView.Height;
                if (endY > 0)
                {
                    CurrentPageProgress = Math.Clamp(args.ScrollY / endY, 0d, 1d);
                }

                // This runs only after 200 ms without scrolling, which keeps server updates of the
                // visible paragraph infrequent. It reads the views, so it runs on the main thread.
                MainThread.InvokeOnMainThreadAsync(UpdateFirstVisibleParagraph);
            });

        // TheStack is still null here, so the font size setter stores the value without rendering.
        LoadState();
    }
    #endregion

    #region Properties
    public Book CurrentBook
    {
        get
        {
            return _currentBook;
        }
        set
        {
            _currentBook = value;
            // Progress is a 1-based page number: Length 10 and Progress 3 give PageNumbers 1 to 10
            // and page index 2, and Progress 0 clamps to index 0.
            PageNumbers = Enumerable.Range(1, (int)(value.Length)).ToList();
            GoToPage(Math.Max((int)value.Progress - 1, 0));
            OnPropertyChanged();
        }
    }

    [ObservableProperty]
    public partial List<int> PageNumbers { get; set; }

    public string PageNumberOfTotal
    {
        get { return $"{CurrentPageNumber}/{CurrentBook?.Length}"; }
    }

    [ObservableProperty]
    public partial int CurrentPageIndex { get; set; }

    [ObservableProperty]
    public partial int CurrentPageNumber { get; set; } = 1;

    [ObservableProperty]
    public partial BookPage CurrentPage { get; set; }

    [ObservableProperty]
    public partial double CurrentPageProgress { get; set; }

    [ObservableProperty]
    public partial bool CurrentPageIsLast { get; set; }

    public float FontSize
    {
        get { return _fontSize; }
        set
        {
            // Setting the same value does nothing; a new value is stored under a key built from
            // the class name and re-renders the page.
            if (_fontSize != value)
            {
                _fontSize = value;
                BaseStateService.SetToStorage(nameof(BookViewerPageViewModel) + ".FontSize", _fontSize);
                OnPropertyChanged();
                RenderPage();
            }
        }
    }
    #endregion

    #region Commands
    [RelayCommand]
    public void NextPage()
    {
        // The filler's top above the viewport's bottom means the page's end is showing, so it
        // moves to the next page instead of scrolling.
        if (_filler.Y < TheScrollView.ScrollY + TheScrollView.Height)
        {
            GoToPage(CurrentPageIndex + 1);
            return;
        }

        // Fallback target is one viewport down, less two font sizes of overlap: at ScrollY 0,
        // height 800 and size 15 that is 770.
        double scrollToY = TheScrollView.ScrollY + TheScrollView.Height - (_fontSize * 2);
        VisualElement lastVisibleParagraph = TheStack.GetVisualTreeDescendants().LastOrDefault(o =>
        {
            if (o is Label label)
            {
                // Only labels wholly inside the viewport count, so scrolling to the bottom of the
                // last one puts the first partly hidden paragraph at the top.
                return label.Y + label.Height < TheScrollView.ScrollY + TheScrollView.Height
                    && label.Y > TheScrollView.ScrollY;
            }

            return false;
        }) as VisualElement;

        if (lastVisibleParagraph is not null)
        {
            scrollToY = lastVisibleParagraph.Y + lastVisibleParagraph.Height;
        }

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Capped so the stack's bottom never scrolls above the viewport's bottom.
            await TheScrollView.ScrollToAsync(0,
                Math.Min(
                    scrollToY,
                    TheStack.Height - TheScrollView.Height),
                false);
            await UpdateFirstVisibleParagraph();
        });
    }

    [RelayCommand]
    public void PreviousPage()
    {
        // Scrolls up one viewport height, stopping at 0; only when already at the top does it go
        // to the previous page.
        if (TheScrollView.ScrollY > 0)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await TheScrollView.ScrollToAsync(0,
                    Math.Max(
                        0,
                        TheScrollView.ScrollY - TheScrollView.Height),
                    false);
                await UpdateFirstVisibleParagraph();
            });
            return;
        }

        GoToPage(CurrentPageIndex - 1);
    }

    [RelayCommand]
    public void SelectPage()
    {
        // Turns the 1-based page number into the 0-based index that GoToPage expects.
        GoToPage(CurrentPageNumber - 1);
    }

    [RelayCommand]
    public void GoToPage(int pageIndex)
    {
        _goToPageSubject.OnNext(pageIndex);     // Usa un subject per evitare che il comando venga eseguito troppe volte
    }

    private async Task GoToPageAsync(int pageIndex)
    {
        // An index outside the book, or no book at all, is ignored.
        if (CurrentBook != null && pageIndex >= 0 && pageIndex < CurrentBook.Length)
        {
            CurrentPageIndex = pageIndex;
            CurrentPageNumber = pageIndex + 1;
            // These fields change before the fetch; the server numbers its pages from 1.
            CurrentPageIsLast = (CurrentPageNumber >= CurrentBook.Length);

            BookPage page = await TaskHelper.RetryAndSwallowException(
                _bookLibraryClient.ContentItemPageAsync(CurrentBook.Id, pageIndex + 1));

            if (page != null)
            {
                // Stored as the 1-based page number, the form the CurrentBook setter reads back.
                CurrentBook.Progress = pageIndex + 1;
                _messenger.Send(new ItemEventMessage<Book>(CurrentBook, ItemEventType.Update));
                CurrentPage = page;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // Rendering builds views, so it runs on the main thread, and any exception
                        // it throws becomes a toast.
                        RenderPage();
                    }
                    catch (Exception)
                    {
                        await NotificationHelper.ShowToast("messages.errorWhileRenderingBookPage");
                    }
                });
            }
        }
    }

    [RelayCommand]
    public void Exit()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("../");
        });
    }

    [RelayCommand]
    public void ScrollViewScrolled(ScrolledEventArgs args)
    {
        _scrollViewScrolledSubject.OnNext(args);
    }
    #endregion

    #region Methods
    private void RenderPage()
    {
        if (TheStack == null)
        {
            return;
        }

        // Every render discards all previous views, the old filler included.
        TheStack.Children.Clear();

        HtmlDocument htmlDoc = new HtmlDocument();
        // Entities are decoded before parsing, so encoded markup in the content becomes real
        // elements.
        htmlDoc.LoadHtml(HttpUtility.HtmlDecode(CurrentPage.Content));

        TranslateHtmlNode(htmlDoc.DocumentNode, TheStack);

        _filler = new Rectangle()
        {
            HeightRequest = TheScrollView.Height,
            Fill = new SolidColorBrush(Colors.Transparent),
            Stroke = new SolidColorBrush(Colors.Transparent),
        };

        TheStack.Children.Add(_filler);

        // Posiziona la scrollview sul primo paragrafo visibile
        Task.Factory.StartNew(async () =>
        {
            await Task.Delay(500);  // Aspetta che il contenuto sia stato caricato
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                VisualElement savedParagraphView = TheStack.GetVisualTreeDescendants().FirstOrDefault(o =>
                {
                    if (o is Label label)
                    {
                        // Takes the first label whose index is at or past the saved one, so a
                        // saved index with no label of its own lands on the next paragraph.
                        return label.Resources.ContainsKey("paragraphIndex") && Convert.ToInt32(label.Resources["paragraphIndex"]) >= (CurrentPage.FirstVisibleParagraph);
                    }

                    return false;
                }) as VisualElement;

                if (savedParagraphView is not null)
                {
                    await TheScrollView.ScrollToAsync(savedParagraphView, ScrollToPosition.Start, false);
                }
            });
        });
    }

    private void TranslateHtmlNode(HtmlNode node, VerticalStackLayout target)
    {
        // h6 and every other tag fall through to plain text.
        string type = node.Name.ToLower() switch
        {
            "h1" or "h2" or "h3" or "h4" or "h5" or "img" => node.Name.ToLower(),
            _ => "text",
        };

        // An img with a paragraph index is added below as a marked view, so only once.
        if (type == "img" && !node.Attributes.Contains("data-paragraph-index"))
        {
            target.Children.Add(new Image()
            {
                Source = ImageSource.FromStream(() => StringHelper.DataUriToStream(node.Attributes["src"].Value)),   // Crea un nuovo stream ogni volta perchè non è possibile riutilizzarlo
                Margin = new Thickness(0, 5),
            });
        }

        // Only nodes carrying data-paragraph-index become views; other elements show up only
        // through their tagged descendants.
        HtmlAttribute paragraphIndex = node.Attributes.FirstOrDefault(o => o.Name == "data-paragraph-index");

        if (paragraphIndex is not null)
        {
            // A non-numeric value throws here, which the render call in GoToPageAsync turns into a
            // toast.
            int index = Convert.ToInt32(paragraphIndex.Value);

            View view = type switch
            {
                "h1" => GetLabel(node.InnerHtml, FontSize * 1.8, true),
                "h2" => GetLabel(node.InnerHtml, FontSize * 1.6, true),
                "h3" => GetLabel(node.InnerHtml, FontSize * 1.4, true),
                "h4" => GetLabel(node.InnerHtml, FontSize * 1.4),
                "h5" => GetLabel(node.InnerHtml, FontSize * 1.2),
                "img" => new Image()
                {
                    Source = ImageSource.FromStream(() => StringHelper.DataUriToStream(node.Attributes["src"].Value)),   // Crea un nuovo stream ogni volta perchè non è possibile riutilizzarlo
                },
                _ => GetLabel(node.InnerHtml, FontSize)
            };

            view.Resources.Add("paragraphIndex", index);
            target.Children.Add(view);
        }

        // Depth-first, so views appear in document order, and a tagged node with tagged
        // descendants yields one view for itself and one for each of them.
        foreach (HtmlNode child in node.ChildNodes)
        {
            TranslateHtmlNode(child, target);
        }
    }

    private async Task UpdateFirstVisibleParagraph()
    {
        // Only labels count, so an image at the top is skipped in favour of the next label.
        VisualElement firstVisibleParagraph = TheStack.GetVisualTreeDescendants().FirstOrDefault(o =>
        {
            if (o is Label label)
            {
                return label.Y >= TheScrollView.ScrollY;
            }

            return false;
        }) as VisualElement;

        if (firstVisibleParagraph is not null)
        {
            int index = firstVisibleParagraph.Resources.ContainsKey("paragraphIndex") ?
                Convert.ToInt32(firstVisibleParagraph.Resources["paragraphIndex"]) :
                0;

            // The saved paragraph only moves forward within a page. The server receives the index
            // minus one, never below 0; the local index follows only once the server has it.
            if (CurrentPage.FirstVisibleParagraph < index
                && await _bookLibraryClient.ContentItemUpdateFirstVisibleParagraphAsync(CurrentBook.Id, CurrentPageNumber, Math.Max((index - 1), 0)).SwallowException())
            {
                CurrentPage.FirstVisibleParagraph = index;
            }
        }
    }

    private Label GetLabel(string text, double fontSize, bool bold = false)
    {
        // Text is rendered as HTML, and the bottom margin equals the font size, so paragraph
        // spacing scales with it.
        return new Label()
        {
            Text = _removeImgTagRegex.Replace(text, string.Empty),
            TextType = TextType.Html,
            FontSize = fontSize,
            FontFamily = "GandhiSerifRegular",
            LineHeight = 1.4,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            Margin = new Thickness()
            {
                Bottom = fontSize,
            },
        };
    }

    private void LoadState()
    {
        // Keeps the main working indicator ON while the state is loaded
        using (_isWorkingService.GetWorkingScope())
        {
            // The current value, 15 at construction, is the default when nothing is stored.
            FontSize = BaseStateService.GetFromStorage(nameof(BookViewerPageViewModel) + ".FontSize", FontSize);
        }
    }

    /// <summary>
    /// The lazy match ends at the first '&gt;', so each img tag is removed on its own and the text
    /// after it is kept.
    /// </summary>
    [GeneratedRegex("<img .*?>", RegexOptions.Compiled | RegexOptions.IgnoreCase, "it-IT")]
    private static partial Regex ImgTagRegex();
    #endregion
}
