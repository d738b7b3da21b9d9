/*
 * Shows a search page whose view model receives a track through navigation query parameters,
 * clearing earlier results each time parameters arrive.
 */
using Bralarel.App.Views;
using System.Collections.Generic;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Bralarel.Client;

namespace Bralarel.App.Pages;

internal partial class SearchOnGeniusLyricsPage : IQueryAttributable
{
    public SearchOnGeniusLyricsPageViewModel DefaultViewModel { get; set; }

    public SearchOnGeniusLyricsPage(SearchOnGeniusLyricsPageViewModel viewModel)
    {
        DefaultViewModel = viewModel;
        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        DefaultViewModel.Results.Clear();
        // A missing "track" key sets Track to null; a value that is not a Track makes the cast
        // throw.
        DefaultViewModel.Track = (Track)IDictionaryHelper.GetValueByKeyOrDefault<string, object>(query, "track", null);
    }
}
