using Bralarel.App.Services;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Services;
using Maui.BindableProperty.Generator.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Bralarel.App.Views;

internal partial class CachedImage
{
	private static readonly GlobalStateService _globalStateService = ServiceHelper.GetService<GlobalStateService>();
	private static readonly RemoteResourceCacheService _remoteResourceCacheService = ServiceHelper.GetService<RemoteResourceCacheService>();

	public CachedImage()
	{
		InitializeComponent();
	}

	[AutoBindable(OnChanged = nameof(OnUrlChanged))]
	private string _url;

	private void OnUrlChanged(string value)
	{
		// Source is assigned on the main thread, and the cache lookup is awaited inside that
		// callback. A lookup that ends after Url has changed again leaves Source to the newer one.
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
			{
				// On Unix, a rooted path such as "/covers/1.jpg" parses as an absolute file URI
				// with no host, so it is treated as server-relative and prefixed with ServerUrl.
				if (!string.IsNullOrEmpty(uri.Host))
				{
					var path = await _remoteResourceCacheService.Get(uri);
					if (Url == value) Source = path;
				}
				else
				{
					var path = await _remoteResourceCacheService.Get(new Uri(_globalStateService.ServerUrl + value));
					if (Url == value) Source = path;
				}
			}
			else
			{
				// Gestisci il caso in cui value non è un URI completo
				if (Uri.TryCreate(_globalStateService.ServerUrl + value, UriKind.Absolute, out var uriWithBase))
				{
					// If the combined address is still invalid, Source is left unchanged and keeps
					// the previous picture.
					var path = await _remoteResourceCacheService.Get(uriWithBase);
					if (Url == value) Source = path;
				}
			}
		});
	}
}
