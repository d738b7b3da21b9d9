/*
 * Shows a WebViewPageItem received under the "item" navigation query key, with its Url resolved
 * against the server URL from GlobalStateService. The back button first steps back through the
 * WebView's history and leaves the page only when there is none.
 */
using Bralarel.App.Models;
using Bralarel.App.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bralarel.App.Pages;

internal partial class WebViewPage : ContentPage, IQueryAttributable
{
    private readonly GlobalStateService _globalStateService;

    public WebViewPageViewModel DefaultViewModel { get; set; }

    public WebViewPage(WebViewPageViewModel webViewPageViewModel, GlobalStateService globalStateService)
    {
        DefaultViewModel = webViewPageViewModel;
        _globalStateService = globalStateService;

        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        var item = (WebViewPageItem)IDictionaryHelper.GetValueByKeyOrDefault(query, "item", DefaultViewModel.Item);
        // A relative Url is combined with ServerUrl and an absolute one is kept. When the current
        // Item is reused, its Url is already absolute and stays the same.
        item.Url = new Uri(new Uri(_globalStateService.ServerUrl), item.Url).AbsoluteUri;
        DefaultViewModel.Item = item;
    }

    protected override bool OnBackButtonPressed()
    {
        if (TheView.CanGoBack)
        {
            TheView.GoBack();

            return true;
        }

        return base.OnBackButtonPressed();
    }

    private void TheView_Navigating(object sender, WebNavigatingEventArgs e)
    {
    }
}

internal partial class WebViewPageViewModel : ObservableObject
{
    [ObservableProperty]
    public partial WebViewPageItem Item { get; set; }
}
