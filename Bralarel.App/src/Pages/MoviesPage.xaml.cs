/*
 * Page code-behind that stores its injected view model, then builds the XAML-defined UI.
 */
namespace Bralarel.App.Pages;

internal partial class MoviesPage : ContentPage
{
	public MoviesPageViewModel DefaultViewModel { get; private set; }

	public MoviesPage(MoviesPageViewModel defaultViewModel)
	{
		// Assigned before InitializeComponent, so the view model is available while the UI loads.
		DefaultViewModel = defaultViewModel;
		InitializeComponent();
	}
}
