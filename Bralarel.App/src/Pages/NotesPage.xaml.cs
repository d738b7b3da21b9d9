/*
 * Page that keeps its constructor-supplied view model in a property only the page itself can set.
 */
using Bralarel.Client;
using CommunityToolkit.Mvvm.Input;
using MauiIcons.Material.Outlined;

namespace Bralarel.App.Pages;

internal partial class NotesPage: ContentPage {
	public NotesPageViewModel DefaultViewModel { get; private set; }

	public NotesPage(NotesPageViewModel defaultViewModel) {
		// Set before InitializeComponent so the property is already filled while the XAML loads.
		DefaultViewModel = defaultViewModel;
		InitializeComponent();
	}
}
