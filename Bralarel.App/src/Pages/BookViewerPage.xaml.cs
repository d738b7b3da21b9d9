/*
 * Code-behind for a page that receives its view model through the constructor, gives it two named
 * controls, and lets navigation query values replace its current book.
 */
using CommunityToolkit.Mvvm.Input;
using Bralarel.App.Pages;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Shared.Helpers;

namespace Bralarel.App.Pages;

internal partial class BookViewerPage : IQueryAttributable
{
    public BookViewerPageViewModel DefaultViewModel { get; set; }

    public BookViewerPage(BookViewerPageViewModel defaultViewModel)
    {
        DefaultViewModel = defaultViewModel;
        InitializeComponent();
        // Runs after InitializeComponent, since the named controls exist only once the XAML has
        // loaded.
        DefaultViewModel.TheStack = TheStack;
        DefaultViewModel.TheScrollView = TheScrollView;
    }
    
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // The current book is the fallback when the query has no "book" key.
        DefaultViewModel.CurrentBook = (Book)query.GetValueByKeyOrDefault<string, object>("book", DefaultViewModel.CurrentBook);
    }
}
