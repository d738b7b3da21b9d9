/*
 * A settings page bound to a view model injected through its constructor. The Logout command sets
 * the API key and profile in the shared GlobalStateService to null, so later readers of that
 * service see both as null.
 */
using Bralarel.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MauiIcons.Material.Outlined;
using System.Runtime.CompilerServices;

namespace Bralarel.App.Pages;

internal partial class SettingsPage : ContentPage
{
    public const MaterialOutlinedIcons TitleIcon = (MaterialOutlinedIcons)1731;

    public SettingsPageViewModel DefaultViewModel { get; set; }

    public SettingsPage(SettingsPageViewModel settingsPageViewModel)
    {
        // Assigned before InitializeComponent so the view model is already in place when the
        // page's XAML is built.
        DefaultViewModel = settingsPageViewModel;

        InitializeComponent();
    }
}

internal partial class SettingsPageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;

    /// <summary>
    /// The toolkit generates a LogoutCommand property from this method for binding.
    /// </summary>
    [RelayCommand]
    public void Logout()
    {
        _globalStateService.ApiKey = null;
        _globalStateService.Profile = null;
    }

    public SettingsPageViewModel(GlobalStateService globalStateService)
    {
        _globalStateService = globalStateService;
    }
}
