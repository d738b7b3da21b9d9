/*
 * Shows a profile in a content view, with bindable single-tap and double-tap commands and an
 * avatar URL built from shared server state.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Behaviors;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Maui.BindableProperty.Generator.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Bralarel.App.Views;


internal partial class ProfileDisplay : ContentView
{
	[AutoBindable]
	private ICommand? _singleTapCommand;
	
	[AutoBindable]
	private ICommand? _doubleTapCommand;

	private readonly GlobalStateService _globalStateService = ServiceHelper.GetService<GlobalStateService>();
	
	[AutoBindable(OnChanged = nameof(OnProfileChanged))]
	private Profile? _profile;
	
	private void OnProfileChanged(Profile? value)
	{
		// ProfileAvatarUrl is computed and raises no change notification of its own, so without
		// this, bindings would keep showing the previous profile's avatar.
		OnPropertyChanged(nameof(ProfileAvatarUrl)); 
	}
	
	/// <summary>
	/// With no profile, the avatar segment is empty, which leaves a double slash before the size.
	/// </summary>
	public string? ProfileAvatarUrl => $"{_globalStateService.ServerUrl}/api/common/avatarimage/{Profile?.Avatar}/128x128?apiKey={_globalStateService.ApiKey}";

	
	public ProfileDisplay()
	{
		InitializeComponent();
	}
}
