/*
 * Receives a series and an issue through navigation query parameters and stores them on the view
 * model that the page is constructed with.
 */
using System.Diagnostics.CodeAnalysis;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Bralarel.App.Pages;

internal partial class ComicViewerPage : IQueryAttributable
{
    public ComicViewerPageViewModel DefaultViewModel { get; set; }

    public ComicViewerPage(ComicViewerPageViewModel comicViewerPageViewModel)
    {
        // The view model is set before InitializeComponent, so the page's markup can see it while
        // the page is being built.
        DefaultViewModel = comicViewerPageViewModel;
        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // If the stored object is not a Client.Series, this cast throws InvalidCastException,
        // while a null value passes through.
        DefaultViewModel.CurrentSeries = (Client.Series?)query.GetValueByKeyOrDefault("series",
                                                                                      DefaultViewModel.CurrentSeries);
        DefaultViewModel.CurrentIssue = (Client.Issue?)query.GetValueByKeyOrDefault("issue",
                                                                                    DefaultViewModel.CurrentIssue);
    }
}
