/*
 * A MAUI page that takes its view model through the constructor and, when navigation passes query
 * parameters, sets the view model's Series from the "series" entry.
 */
using Bralarel.Client;
using Cloud.Dralenex.Shared.Shared.Helpers;
using MauiIcons.Material.Outlined;


namespace Bralarel.App.Pages;

internal partial class IssuesPage : ContentPage, IQueryAttributable
{
    public IssuesPageViewModel DefaultViewModel { get; private set; }


	public IssuesPage(IssuesPageViewModel issuesPageViewModel)
	{
        DefaultViewModel = issuesPageViewModel;
        InitializeComponent();
	}


    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // The current Series is passed as the fallback for when the query has no "series" value.
        DefaultViewModel.Series = (Series)query.GetValueByKeyOrDefault("series", DefaultViewModel.Series);
    }
}
