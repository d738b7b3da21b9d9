/*
 * Login page that resolves its view model, builds its XAML and blocks the hardware back button.
 */
using Cloud.Dralenex.Shared.Maui.Helpers;

namespace Bralarel.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
internal partial class LoginPage : ContentPage
{
	public LoginPageViewModel DefaultViewModel { get; set; }

	public LoginPage()
	{
		// 取得ViewModel實例
		DefaultViewModel = ServiceHelper.GetService<LoginPageViewModel>();
		InitializeComponent();
	}

	protected override bool OnBackButtonPressed()
	{
		// Returning true marks the press as handled, so back does nothing here.
		return true;
	}
}
