using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;

using Bralarel.Client;


namespace Bralarel.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
[QueryProperty(nameof(Id), "id")]
partial class MusicPage : ContentPage
{
}
