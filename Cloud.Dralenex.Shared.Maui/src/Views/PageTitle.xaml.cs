/*
 * A page header control that shows a label, an optional icon, a busy flag, an update prompt and a
 * refresh button. It gets two shared services through ServiceHelper and copies their subjects'
 * values into bindable properties, keeping the subscriptions only while the control is loaded.
 * Refresh runs either a bound command or an action inside a working scope from the busy service.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Windows.Input;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Services;
using Maui.BindableProperty.Generator.Core;
using Microsoft.Maui.Controls.Xaml;
using CommunityToolkit.Mvvm.Input;

namespace Cloud.Dralenex.Shared.Maui.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PageTitle
{
    private readonly UpdateService _updateService;
    private readonly IsWorkingService _isWorkingService;

    public PageTitle()
    {
        InitializeComponent();
        _isWorkingService = ServiceHelper.GetService<IsWorkingService>();
        _updateService = ServiceHelper.GetService<UpdateService>();
        // The Rx subscriptions end when the view leaves the window, so the services no longer hold
        // it, and start again when it comes back (both subjects replay their current value).
        Subscribe();
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => { _subscriptions?.Dispose(); _subscriptions = null; };
    }

    private IDisposable? _subscriptions;

    /// <summary>
    /// The ??= makes this idempotent: the constructor call and the first Loaded event would
    /// otherwise subscribe twice, while Unloaded nulls the field so the next Loaded subscribes
    /// again.
    /// </summary>
    private void Subscribe() => _subscriptions ??= new CompositeDisposable(
        _isWorkingService.IsWorkingSubject.Subscribe(o => IsBusy = o),
        _updateService.NewVersionAvailableSubject.Subscribe(o => NewVersionAvailable = o));

    [AutoBindable(DefaultValue = "false", DefaultBindingMode = nameof(BindingMode.OneWay))]
    private bool _isBusy;

    [AutoBindable(DefaultBindingMode = nameof(BindingMode.OneWay))]
    private string _label;

    [AutoBindable(DefaultBindingMode = nameof(BindingMode.OneWay))]
    private MauiIcons.Material.Outlined.MaterialOutlinedIcons? _icon;

    [AutoBindable(DefaultBindingMode = nameof(BindingMode.OneWay), OnChanged = nameof(OnRefreshCommandChanged))]
    private ICommand _refreshCommand;
    
    [AutoBindable(DefaultBindingMode = nameof(BindingMode.OneWay), OnChanged = nameof(OnRefreshActionChanged))]
    private Action _refreshAction;

    [AutoBindable(DefaultBindingMode = nameof(BindingMode.OneWay))]
    private bool _newVersionAvailable;

    [AutoBindable(DefaultBindingMode = nameof(BindingMode.OneWay))]
    private bool _canRefresh;

    private void OnRefreshCommandChanged(ICommand value)
    {
        // Both change handlers compute the same check, so clearing the command while an action is
        // still set leaves CanRefresh true.
        CanRefresh = RefreshAction != null || RefreshCommand != null;
    }

    private void OnRefreshActionChanged(Action value)
    {
        CanRefresh = RefreshAction != null || RefreshCommand != null;
    }

    public event EventHandler<EventArgs> ReloadRequest;
    private void RefreshButton_Clicked(object sender, EventArgs e)
    {
        // The using block disposes the scope after the call returns, including on the early return
        // after the command.
        using (_isWorkingService.GetWorkingScope())
        {
            // The command wins when both are set, and the action is then skipped.
            if (RefreshCommand != null)
            {
                RefreshCommand.Execute(this);
                return;
            }

            RefreshAction?.Invoke();
        }
    }

    private void DownloadUpdateButton_Clicked(object sender, EventArgs e)
    {
        // Task.Run runs the download on the thread pool, so the click handler returns at once.
        Task.Run(_updateService.DownloadPackage);
    }
}
