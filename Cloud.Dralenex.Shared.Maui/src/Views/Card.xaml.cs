/*
 * Shows an item alongside the commands that apply to it, plus status text taken from those
 * commands. Setting either the Commands or Item bindable property recomputes both lists. Clicking
 * a command button runs it against the item, then refreshes bindings to the item and recomputes
 * the lists, because the command may have changed what is visible.
 */
using CommunityToolkit.Mvvm.Input;
using Cloud.Dralenex.Shared.Maui.Models;
using Maui.BindableProperty.Generator.Core;
using MauiIcons.Core;
using MauiIcons.Material.Outlined;


namespace Cloud.Dralenex.Shared.Maui.Views;


public partial class Card : ContentView
{
    public List<DynamicCommand> ShownCommands { get; set; } = [];
    public List<string> StatusMessages { get; set; } = [];

    public Card()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing until both Commands and Item are set. A command with a DisplayNameFunc is shown
    /// as a copy labelled for this card's item, so cards sharing the command list keep their own labels.
    /// </summary>
    private void DetermineShownCommands()
    {
        if (Commands == null || Item == null) return;
        var shownCommands = Commands.Where(o => o.IsVisibleFunc(Item)).ToList();
        shownCommands = shownCommands.Select(o => o.DisplayNameFunc == null ? o : o.WithDisplayName(o.DisplayNameFunc(Item))).ToList();
        ShownCommands = shownCommands;
        StatusMessages = ShownCommands.Where(o => o.ShowDisplayNameAsStatusMessage).Select(o => o.DisplayName).ToList();
        // These are plain auto-properties, so bindings only see the replaced lists through these
        // explicit notifications.
        OnPropertyChanged(nameof(ShownCommands));
        OnPropertyChanged(nameof(StatusMessages));
    }

    #region UI Event Handlers

    private async void CommandButton_Clicked(object sender, EventArgs e)
    {
        // Each button's binding context is the DynamicCommand it was generated from.
        var button = (Button)sender;
        var command = (DynamicCommand)button.BindingContext;
        // Action runs only when no Command is set, and async commands are awaited before the
        // refresh below.
        if (command.Command == null)
            command.Action(Item);
        else if (command.Command is IAsyncRelayCommand asyncCmd)
            await asyncCmd.ExecuteAsync(Item);
        else
            command.Command.Execute(Item);

        // Lets bindings re-read values that the command may have changed on the item.
        OnPropertyChanged(nameof(Item));
        DetermineShownCommands();
    }

    #endregion

    #region Bindable Properties

    [AutoBindable]
    private View _backgroundContent;

    [AutoBindable]
    private double _requestedHeight = 400;

    [AutoBindable(OnChanged = nameof(OnItemChanged))]
    private object _item;

    private void OnItemChanged(object value)
    {
        DetermineShownCommands();
    }

    [AutoBindable(OnChanged = nameof(OnCommandsChanged))]
    private List<DynamicCommand> _commands;

    private void OnCommandsChanged(List<DynamicCommand> value)
    {
        DetermineShownCommands();
    }

    #endregion
}
