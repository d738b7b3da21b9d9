/*
 * Shows a paged list of books from the book library client, filtered by the filter box's text,
 * selected views and selected tags. Each load appends one page to the UI-bound Items collection
 * and advances a page counter, and a semaphore lets only one load run at a time. The public Action
 * properties wrap methods that start their work on the thread pool and return at once. Messenger
 * messages keep the list in step: an update re-fetches one book, and a delete drops its row. The
 * constructor registers for these messages, builds the row commands, then loads tags, merges the
 * stored filter and loads the first page, in that order.
 */
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.App.Views;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using MauiIcons.Material.Outlined;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using Microsoft.Maui.Layouts;
using NLog;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Bralarel.App.Pages;

internal partial class BooksPageViewModel : ObservableObject
{
	private readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Zero-based number of the next page to ask for. It is raised only after a non-null result and
	/// set back to 0 on reset, so after two good loads the third call asks for page 2 with
	/// _pageSize 20.
	/// </summary>
	private int _nextPageNumber = 0;

	/// <summary>
	/// A count of 1 lets only one LoadItemsPageAsync body run at a time; other callers wait at
	/// WaitAsync.
	/// </summary>
	private readonly SemaphoreSlim _loadLock = new ( 1, 1 );

	private const int _pageSize = 20;

	[ObservableProperty]
	public partial ObservableCollection<BaseItem> Items { get; set; } = new ObservableCollection<BaseItem> ( );

	[ObservableProperty]
	public partial List<DynamicCommand> Commands { get; set; }

	[ObservableProperty]
	public partial LibraryFilterBoxModel Filter { get; set; } = new ( "BooksPageViewModel" )
		{
			Views = _availableViews.Select ( o => new CheckBoxExtendedModel ( o )
				{
					IsChecked = o == "not-read"
				} ).ToList ( ),
			ShowInitials = false,
			ShowText = false
		};

	private readonly GlobalStateService _globalStateService;

	private readonly BookLibraryClient _bookLibraryClient;

	private readonly IMessenger _messenger;

	private readonly IsWorkingService _isWorkingService;

	public Action LoadItemsPageAction => LoadItemsPage;

	/// <summary>
	/// Returns at once, and the load runs on a pool thread. Callers that want to wait use
	/// LoadItemsPageAsync.
	/// </summary>
	public void LoadItemsPage ( )
	{
		Task.Run ( async ( ) =>
		{
			await LoadItemsPageAsync ( );
		} );
	}

	private async Task LoadItemsPageAsync ( bool reset = false )
	{
		// One load at a time: a second request waits for the one under way, so it asks for the
		// next page, and a reset never meets the rows of an older load.
		await _loadLock.WaitAsync ( );
		try
		{
			_logger.Trace ( $"LoadItemsPageAsync reset: {reset} _nextPageNumber: {_nextPageNumber}." );

			if ( reset )
			{
				await MainThread.InvokeOnMainThreadAsync ( Items.Clear );
				_nextPageNumber = 0;
			}

			// The scope lasts until the method leaves the try block, so the busy state covers the
			// request and the awaited item update.
			using var workingScope = _isWorkingService.GetWorkingScope ( );

			// Arguments are positional, and unused filters are passed as null. On a null result
			// the method returns before the increment, so the next call asks for the same page
			// again.
			var result = await _bookLibraryClient.ContentItemsListAsync ( _nextPageNumber, _pageSize, null, Filter.Text, Filter.JoinedSelectedViews, null, null, null, null, null, Filter.JoinedSelectedTags ( ), null, null, null, null, null, null, null ).RetryAndSwallowException ( "messages.errorWhileLoadingItems" );

			if ( result == null )
			{
				return;
			}

			_nextPageNumber++;

			// The item list and the initials are bound to the UI, so both are changed on the main
			// thread; the initials are replaced.
			await MainThread.InvokeOnMainThreadAsync ( ( ) =>
			{
				foreach ( var o in result.CurrentPage )
				{
					Items.Add ( o );
				}
			} );

			// This is queued and not awaited, so the lock may be released before the initials
			// change.
			MainThread.BeginInvokeOnMainThread ( ( ) =>
			{
				Filter.Initials.Clear ( );
				foreach ( var o in result.Initials )
				{
					Filter.Initials.Add ( o );
				}
			} );
		}
		finally
		{
			_loadLock.Release ( );
		}
	}

	public Action LoadTagsAction => LoadTags;

	public void LoadTags ( )
	{
		Task.Run ( LoadTagsAsync );
	}

	private async Task LoadTagsAsync ( )
	{
		using var workingScope = _isWorkingService.GetWorkingScope ( );

		// Tags are fetched only once. Any existing tag list makes later calls return early, though
		// the working scope is still opened.
		if ( Filter.Tags.Count > 0 )
		{
			return;
		}

		// Each author name becomes a tag checkbox whose label and value are that name, sorted with
		// the default string order.
		var result = await _bookLibraryClient.AuthorsAsync ( ).RetryAndSwallowException ( "messages.errorWhileLoadingAuthors" );

		if ( result is not null )
		{
			Filter.Tags = result.Order ( )
				.Select ( o => new CheckBoxExtendedModel
				{
					Label = o,
					Value = o,
					Type = BaseTypes.Tag,
					Depth = 0
				} ).ToList ( );
			// The tag box is shown only once a result has arrived.
			Filter.ShowTags = true;
		}
	}

	public Action ReloadAction => Reload;

	public void Reload ( )
	{
		Task.Run ( ReloadAsync );
	}

	private async Task ReloadAsync ( )
	{
		await LoadItemsPageAsync ( reset: true );
	}

	public Action FilterChangedAction => FilterChanged;

	/// <summary>
	/// The filter is stored before the reset reload, so the stored values match what is requested.
	/// </summary>
	public void FilterChanged ( )
	{
		Filter.SaveToStorage ( );
		Reload ( );
	}

	public Action<BaseItem> OpenBookAction => OpenBook;

	public void OpenBook ( BaseItem book )
	{
		if ( book != null )
		{
			MainThread.BeginInvokeOnMainThread ( async ( ) =>
			{
				// The route gets the selected item as its "book" navigation parameter.
				await Shell.Current.GoToAsync ( "bookviewer2",
					animate: true,
					new Dictionary<string, object>
					{
						{ "book", book }
					} );
			} );
		}
	}

	public Action<BaseItem> RemoveAction => Remove;

	public void Remove ( BaseItem book )
	{
		// This runs on the main thread because it shows a dialog first. After the server removes
		// the item, the Delete message reaches this view model's own handler, which drops the row.
		MainThread.BeginInvokeOnMainThread ( async ( ) =>
		{
			if ( await NotificationHelper.ShowAcceptDeclineDialog ( "ui.pleaseConfirm", "messages.doYouConfirmRemovalSimple", "ui.yes", "ui.no" ) )
			{
				if ( await _bookLibraryClient.ContentItemRemoveAsync ( book.Id ).RetryAndSwallowException ( "messages.errorWhileRemovingItem" ) )
				{
					_messenger.Send ( new ItemEventMessage<Book> ( ( Book ) book, ItemEventType.Delete ) );
				}
			}
		} );
	}

	public Action<BaseItem> MarkAsReadAction => MarkAsRead;

	public void MarkAsRead ( BaseItem book )
	{
		Task.Run ( async ( ) =>
		{
			await MarkAsReadAsync ( book );
		} );
	}

	private async Task MarkAsReadAsync ( BaseItem book )
	{
		await MarkAs ( book, true );
	}

	public Action<BaseItem> MarkAsNotReadAction => MarkAsNotRead;

	public void MarkAsNotRead ( BaseItem book )
	{
		Task.Run ( async ( ) =>
		{
			await MarkAsNotReadAsync ( book );
		} );
	}

	private async Task MarkAsNotReadAsync ( BaseItem book )
	{
		await MarkAs ( book, false );
	}

	private async Task MarkAs ( BaseItem book, bool read )
	{
		// The Update message makes the handler re-fetch this book, so the row shows the server's
		// new progress and the read/not-read commands switch.
		if ( await _bookLibraryClient.ContentItemMarkAsAsync ( book.Id, read: read).RetryAndSwallowException ( "messages.errorWhileMarkingItem" ) )
		{
			_messenger.Send ( new ItemEventMessage<Book> ( ( Book ) book, ItemEventType.Update ) );
		}
	}

	/// <summary>
	/// This method has to be called when a book's progress has been updated after viewing. For sure, needs to update the book's progress. It is possible that also the position like top and similar will changed so it is convenient to relad the entire book to save us from different calls after each progress update.
	/// </summary>
	/// <param name="book"></param>
	public void ReloadSingleItem ( Book book )
	{
		Task.Run ( async ( ) =>
		{
			await ReloadSingleItemAsync ( book );
		} );
	}

	private async Task ReloadSingleItemAsync ( Book book )
	{
		_logger.Debug ( "--> ReloadSingleItem" );

		// Asks for page 0 with size 1 using the current text and views plus this book's id, and no
		// tags. If the book no longer matches, for example after it is marked read while only
		// "not-read" is checked, the page is empty and the row is removed below.
		var result = await _bookLibraryClient.ContentItemsListAsync ( 0, 1, null, Filter.Text, Filter.JoinedSelectedViews, null, null, null, null, null, null, null, null, book.Id, null, null, null, null ).RetryAndSwallowException ( "messages.errorWhileLoadingItems" );

		if ( result is not null )
		{
			_logger.Trace ( $"--> ReloadSingleItem apply result" );
			_logger.Trace ( $"book.Id == {book.Id}" );

			var i = Items.FindIndex ( o => o.Id == book.Id );

			_logger.Trace ( $"i == {i}" );

			// A book not in the list (index -1) is left out and nothing changes.
			if ( i > -1 )
			{
				if ( result.CurrentPage.Count == 0 )
				{
					Items.RemoveAt ( i );
					_logger.Trace ( $"Item removed" );
				}
				else
				{
					// Replacing by index keeps the row's position in the list.
					Items[ i ] = book = result.CurrentPage[ 0 ];
					_logger.Trace ( $"Item updated" );
				}
			}
			_logger.Trace ( $"<-- ReloadSingleItem apply result" );
		}

		_logger.Debug ( "<-- ReloadSingleItem" );
	}

	public Action RemainingItemsThresholdReachedAction => RemainingItemsThresholdReached;

	/// <summary>
	/// Loads the next page without a reset. If a load is under way, this one waits on the lock and
	/// then asks for the following page.
	/// </summary>
	public void RemainingItemsThresholdReached ( )
	{
		Task.Run ( async ( ) =>
		{
			await LoadItemsPageAsync ( );
		} );
	}

	/// <summary>
	/// Possible view values for the filter. Only "not-read" starts checked.
	/// </summary>
	private static readonly List<string> _availableViews = [ "not-read", "reading", "published" ];

	public BooksPageViewModel ( GlobalStateService globalStateService, IMessenger messenger, IsWorkingService isWorkingService )
	{
		_globalStateService = globalStateService;
		_isWorkingService = isWorkingService;
		// The client is built once per view model with the server URL and API key read at
		// construction time.
		_bookLibraryClient = new BookLibraryClient ( baseUrl: _globalStateService.ServerUrl, new HttpClient ( ) )
		{
			ApiKey = _globalStateService.ApiKey
		};

		#region Messages

		_messenger = messenger;
		_messenger.Register<ItemEventMessage<Book>> ( this, ( _, m ) =>
		{
			_logger.Debug ( $"--> _messenger message received {m.EventType}" );

			switch ( m.EventType )
			{
				case ItemEventType.Update:
					ReloadSingleItem ( m.Item );
					break;
				case ItemEventType.Delete:
					// The row is found by the collection's equality check against the item carried
					// in the message.
					Items.Remove ( m.Item );
					break;
				case ItemEventType.Add:
				default:
					break;
			}

			_logger.Debug ( $"<-- _messenger message received {m.EventType}" );
		} );

		#endregion

		// The two mark commands split on ProgressPercent 0.99: a book at 0.985 offers
		// mark-as-read, and one at 0.99 offers mark-as-not-read. Every Book gets exactly one of
		// them, and an item that is not a Book gets neither.
		Commands =
		[
			new DynamicCommand
			{
				DisplayName = LocalizeHelper.Localize ( "actions.open" ),
				Action = new Action<object>(item => { OpenBookAction((BaseItem)item); }),
				Icon = MaterialOutlinedIcons.Book,
				Color = KnownColors.NotSet
			},
			new DynamicCommand
			{
				DisplayName = LocalizeHelper.Localize ( "actions.markAsRead" ),
				Action = new Action<object>(item => { MarkAsReadAction((BaseItem)item); }),
				Icon = MaterialOutlinedIcons.MarkAsRead,
				IsVisibleFunc = new Func<object, bool> ( ( item ) =>  item is Book b && b.ProgressPercent < 0.99 )
			},
			new DynamicCommand
			{
				DisplayName = LocalizeHelper.Localize ( "actions.markAsNotRead" ),
				Action = new Action<object>(item => { MarkAsNotReadAction((BaseItem)item); }),
				Icon = MaterialOutlinedIcons.MarkAsUnread,
				IsVisibleFunc = new Func<object, bool> ( ( item ) =>  item is Book b && b.ProgressPercent >= 0.99 )
			},
			new DynamicCommand
			{
				DisplayName = LocalizeHelper.Localize ( "actions.remove" ),
				Action = new Action<object>(item => { RemoveAction((BaseItem)item); }),
				Icon = MaterialOutlinedIcons.Remove,
				Color = KnownColors.Red
			},
		];

		// These steps run in sequence: tags are loaded, then the stored filter is merged, and only
		// then is the first page requested, so that request uses the restored filter.
		Task.Run ( async ( ) =>
			{
				await LoadTagsAsync ( );
				LoadState ( );
				await LoadItemsPageAsync ( reset: true );
			} );
	}

	private void LoadState ( )
	{
		Filter.MergeFromStorage ( );
	}
}
