using Bralarel.App.Controllers;
using Bralarel.App.Views;
using Bralarel.Client;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Maui.Core;
using Cloud.Dralenex.Shared.Aspects;
using Cloud.Dralenex.Shared.Maui.Controllers;
using Disarm;
using Microsoft.Maui.ApplicationModel;
using MusicTrackAddedMessage = Bralarel.App.Pages.MusicPageViewModel.MusicTrackAddedMessage;
using MusicTrackClickedMessage = Bralarel.App.Pages.MusicPageViewModel.MusicTrackClickedMessage;
using MusicTrackUpdatedMessage = Bralarel.App.Pages.MusicPageViewModel.MusicTrackUpdatedMessage;
using GeneralMediaOpenedMessage = Bralarel.App.Controllers.MediaPlayerMessageController.GeneralMediaOpenedMessage;
#if IOS
using UIKit;
using Foundation;
#endif
#if ANDROID
using AndroidX.Activity;
#endif

namespace Bralarel.App.Pages;

internal partial class MusicPage
{
	public MusicPageViewModel DefaultViewModel { get; set; } = null!;

}
