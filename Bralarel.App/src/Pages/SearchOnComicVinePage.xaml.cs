/*
 * Copies navigation query values into the page's view model, clearing earlier results and setting
 * the search text and series.
 */
using Bralarel.Client;
using Cloud.Dralenex.Shared.Shared.Helpers;

namespace Bralarel.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
internal partial class SearchOnComicVinePage : ContentPage, IQueryAttributable
{
    public SearchOnComicVinePageViewModel DefaultViewModel { get; set; }

    public SearchOnComicVinePage(SearchOnComicVinePageViewModel viewModel)
    {
        DefaultViewModel = viewModel;
        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Clearing first drops results left from an earlier navigation to this page.
        DefaultViewModel.Results.Clear();
        // Both casts throw if the query holds a value of another type under these keys.
        DefaultViewModel.SearchText = (string)query.GetValueByKeyOrDefault("searchText", (object)string.Empty);
        DefaultViewModel.Series = (Series)query.GetValueByKeyOrDefault("series", (object)null);
    }
}
