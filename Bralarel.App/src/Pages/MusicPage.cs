using Bralarel.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Bralarel.App.Pages;

internal partial class MusicPage : ContentPage
{
    public MusicPageViewModel DefaultViewModel { get; set; }

    private MusicPage ThePage;
    private Button PauseButton;

    public MusicPage(MusicPageViewModel viewModel)
    {
        // Set before InitializeComponent so the view model exists when it builds the layout.
        DefaultViewModel = viewModel;
        InitializeComponent();
    }
}
