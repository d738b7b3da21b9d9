/*
 * Builds the app's navigation shell: it registers the page routes, adds flyout menu items once the
 * configuration-loaded signal reports true, and sends the user to home or login whenever the
 * profile-loaded signal fires. All of it reads and clears state held in the shared global state
 * service. The configuration subscription is made in the constructor, while the profile
 * subscription exists only between OnAppearing and OnDisappearing. Every signal handler switches
 * to the main thread before touching UI or navigating, and navigation calls are retried once when
 * they fail on an empty modal stack.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bralarel.App.Pages;
using Bralarel.App.Services;
using Cloud.Dralenex.Shared.Maui.Helpers;
using CommunityToolkit.Mvvm.Input;
using Maui.BindableProperty.Generator.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using NLog;

namespace Bralarel.App;

internal partial class AppShell
{
   #region Private Fields

   /// <summary>
   /// Holds the API key, profile and configuration, plus the two signals this shell reacts to; it
   /// is assigned once, in the constructor.
   /// </summary>
   private readonly GlobalStateService _globalStateService;

   /// <summary>
   /// Keeps the menu items from being added a second time if the configuration signal reports true
   /// again.
   /// </summary>
   private bool _menuLoaded;

   /// <summary>
   /// Replaced on each OnAppearing, so at most one profile handler is active at a time.
   /// </summary>
   private IDisposable? _profileSubscription;

   /// <summary>
   /// Set while a profile-driven navigation is running; a signal arriving in that window is
   /// dropped, not queued, so two navigations never interleave.
   /// </summary>
   private bool _profileNavigationInProgress;

   [AutoBindable(DefaultBindingMode = "OneWay")]
   private Client.Profile? _profile;

   private static readonly Logger _log = LogManager.GetCurrentClassLogger();

   #endregion

   #region Commands

   /// <summary>
   /// Only clears the three session values in the global state; the command itself navigates
   /// nowhere.
   /// </summary>
   [RelayCommand]
   public void Logout()
   {
      _globalStateService.ApiKey = null;
      _globalStateService.Profile = null;
      _globalStateService.Configuration = null;
   }

   [RelayCommand]
   private void GoToWebView(Models.WebViewPageItem item)
   {
      // The flyout is closed only after the web view navigation has completed.
      MainThread.BeginInvokeOnMainThread(async () =>
      {
         await Shell.Current.GoToAsync("webview", true, new ShellNavigationQueryParameters { { "item", item } });
         Shell.Current.FlyoutIsPresented = false;
      });
   }

   #endregion

   #region Constructors

   public AppShell(GlobalStateService globalStateService)
   {
      InitializeComponent();

      // Relative routes pushed onto the navigation stack by name, such as "login" and "webview"
      // used below.
      Routing.RegisterRoute("login", typeof(LoginPage));
      Routing.RegisterRoute("comicviewer", typeof(ComicViewerPage));
      Routing.RegisterRoute("bookviewer", typeof(BookViewerPage));
      Routing.RegisterRoute("bookviewer2", typeof(BookViewerPage2));
      Routing.RegisterRoute("issues", typeof(IssuesPage));
      Routing.RegisterRoute("series", typeof(SeriesPage));
      Routing.RegisterRoute("movies", typeof(MoviesPage));
      Routing.RegisterRoute("movieviewer", typeof(MovieViewerPage));
      Routing.RegisterRoute("searchoncomicvine", typeof(SearchOnComicVinePage));
        Routing.RegisterRoute("searchongeniuslyrics", typeof(SearchOnGeniusLyricsPage));
      Routing.RegisterRoute("webview", typeof(WebViewPage));
      Routing.RegisterRoute("lyricsviewer", typeof(LyricsViewerPage));
      Routing.RegisterRoute("home", typeof(HomePage));
      Routing.RegisterRoute("notes", typeof(NotesPage));
      Routing.RegisterRoute("note", typeof(NotesPage));

      _globalStateService = globalStateService;

      _globalStateService.ConfigurationLoadedSubject.Subscribe(o =>
      {
         MainThread.BeginInvokeOnMainThread(async () =>
         {
            // A false value, or a repeated true after the menu is built, leaves the items
            // unchanged.
            if (o && !_menuLoaded)
            {
               Items.Add(new MenuItem
               {
                  Text = LocalizeHelper.Localize("ui.backgroundTasks"),
                  Command = GoToWebViewCommand,
                  IconImageSource = (FontImageSource)new MauiIcons.Core.MauiIcon { Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Terminal },
                  CommandParameter = new Models.WebViewPageItem
                  {
                     DisplayName = LocalizeHelper.Localize("ui.backgroundTasks"),
                     Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Monitoring,
                     Url = "hangfireDASHBOARD_PATH_TOKEN"
                  }
               });

               // Each key becomes the page URL and each value the label, so an entry with key "a"
               // and value "B" gives a menu item titled B that opens a. The null-forgiving
               // operator assumes Configuration is set whenever the signal carries true.
               foreach (var kvp in _globalStateService.Configuration!.Integrations.EmbeddedApps)
               {
                  Items.Add(new MenuItem
                  {
                     Text = kvp.Value,
                     IconImageSource = (FontImageSource)new MauiIcons.Core.MauiIcon { Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Terminal },
                     Command = GoToWebViewCommand,
                     CommandParameter = new Models.WebViewPageItem
                     {
                        DisplayName = kvp.Value,
                        Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Terminal,
                        Url = kvp.Key
                     },
                  });
               }

               // Set only after every item has been added.
               _menuLoaded = true;
            }
         });
      });
   }

   #endregion

   protected override void OnAppearing()
   {
      base.OnAppearing();

      // Disposing the old subscription first stops repeated appearances from stacking handlers
      // that would each navigate.
      _profileSubscription?.Dispose();
      _profileSubscription = _globalStateService.ProfileLoadedSubject.Subscribe(o =>
         {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
               if (_profileNavigationInProgress)
               {
                  return;
               }

               _profileNavigationInProgress = true;
               try
               {
                  // Refreshed before navigating, so bound UI shows the current profile, or null
                  // after logout.
                  Profile = _globalStateService.Profile;

                  // True clears the stack to its root and then jumps to the absolute home route;
                  // false pushes the login page instead.
                  if (o)
                  {
                     await NavigateWithModalStackRetryAsync(() => Shell.Current.Navigation.PopToRootAsync(false));
                     await NavigateWithModalStackRetryAsync(() => Shell.Current.GoToAsync("//home", false));
                     return;
                  }

                  await NavigateWithModalStackRetryAsync(() => Shell.Current.GoToAsync("login", false));
               }
               finally
               {
                  // Reset in finally so a failed navigation cannot leave the flag set and block
                  // every later signal.
                  _profileNavigationInProgress = false;
               }
            });
         }
      );
   }

   protected override void OnDisappearing()
   {
      base.OnDisappearing();
      _profileSubscription?.Dispose();
      // Nulling it makes the next OnAppearing's dispose call a no-op.
      _profileSubscription = null;
   }

   /// <summary>
   /// Runs the navigation once more only when an InvalidOperationException mentions an empty modal
   /// stack; a second failure, or any other exception, propagates to the caller.
   /// </summary>
   private async Task NavigateWithModalStackRetryAsync(Func<Task> navigation)
   {
      try
      {
         await navigation();
      }
      catch (InvalidOperationException ex) when (ex.Message.Contains("Modal Stack is Empty", StringComparison.OrdinalIgnoreCase))
      {
         _log.Warn($"Shell navigation hit empty modal stack, retrying: {ex.Message}");
         await navigation();
      }
   }
}
