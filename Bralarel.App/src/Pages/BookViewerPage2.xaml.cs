/*
 * Hosts a hybrid web view reader and serves its content. The constructor hands the view to the
 * view model, and Shell navigation sets the current book. Raw messages from the page go to the
 * view model. Requests under two path prefixes are answered here: book files come from the view
 * model's current epub, and fonts come from the app package.
 */
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Shared.Helpers;

namespace Bralarel.App.Pages;

internal partial class BookViewerPage2 : ContentPage, IQueryAttributable
{
    const string _epubPathPrefix = "/epub/";
    const string _appFontsPathPrefix = "/app-fonts/";

    public BookViewerPage2ViewModel DefaultViewModel { get; set; }
    /// <summary>
    /// C'tor
    /// </summary>
    public BookViewerPage2(BookViewerPage2ViewModel defaultViewModel)
    {
        DefaultViewModel = defaultViewModel;

        InitializeComponent();

        // TheView exists only after InitializeComponent has loaded the XAML, so this assignment
        // must follow it.
        DefaultViewModel.TheView = TheView;
    }

    /// <summary>
    /// Récupère les paramètres passés en mode Shell
    /// </summary>
    /// <param name="query"></param>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // If the query has no "book" key, the current book is kept.
        DefaultViewModel.CurrentBook = (Book)query.GetValueByKeyOrDefault("book", (object)DefaultViewModel.CurrentBook);
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        await DefaultViewModel.FlushPositionAsync();
    }

    private void TheView_RawMessageReceived(object sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        DefaultViewModel.OnReaderMessage(e.Message);
    }

    private void TheView_WebResourceRequested(object? sender, WebViewWebResourceRequestedEventArgs e)
    {
        // Unescaping lets encoded names match, so "/epub/ch%201.xhtml" looks up "ch 1.xhtml".
        string path = Uri.UnescapeDataString(e.Uri.AbsolutePath);

        if (path.StartsWith(_epubPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.Handled = true;

            // This is null when no epub is loaded or the entry is missing, and either case gives a
            // 404.
            var result = DefaultViewModel.CurrentEpub?.ReadFile(path[_epubPathPrefix.Length..]);
            if (result is null)
            {
                e.SetResponse(404, "Not Found");
            }
            else
            {
                var (bytes, mimeType) = result.Value;
                e.SetResponse(200, "OK", mimeType, new MemoryStream(bytes));
            }
        }
        else if (path.StartsWith(_appFontsPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.Handled = true;
            e.SetResponse(
                200, "OK",
                "font/otf",
                FileSystem.OpenAppPackageFileAsync($"Fonts/{Path.GetFileName(path)}"));
        }
    }
}
