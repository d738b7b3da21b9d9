/*
 * Drives the views without a screen through the TestHost setup. Card builds its visible commands
 * and status messages from a shared list of dynamic commands and the bound item, and rebuilds them
 * after a command runs. The button template selector maps command colours to templates.
 * ResponsiveCollectionView sets its span from the laid-out width. PinchToZoomContainer turns pinch
 * and pan gestures into scale and translation of its content.
 */
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using MauiIcons.Material.Outlined;

namespace Cloud.Dralenex.Shared.Maui.Tests;

public class CardTests
{
    public CardTests() => TestHost.Init();

    class Issue { public bool Read; }

    [Fact]
    public void The_card_shows_the_commands_visible_for_its_item_with_their_labels_and_status_messages()
    {
        var issue = new Issue();
        // The commands cover a fixed label, visibility that depends on the item, and a label
        // computed from the item and shown as a status message.
        var commands = new List<DynamicCommand>
        {
            new() { DisplayName = "Open", Icon = MaterialOutlinedIcons.Book, Action = _ => { } },
            new() { DisplayName = "Mark read", IsVisibleFunc = o => !((Issue)o).Read, Action = o => ((Issue)o).Read = true },
            new() { DisplayNameFunc = o => ((Issue)o).Read ? "Read" : "Not read", ShowDisplayNameAsStatusMessage = true, Command = new RelayCommand(() => { }) },
        };
        var card = new Card { Commands = commands };
        // With no Item set, no command is shown.
        Assert.Empty(card.ShownCommands);

        card.Item = issue;
        Assert.Equal(["Open", "Mark read", "Not read"], card.ShownCommands.Select(o => o.DisplayName));
        Assert.Equal(["Not read"], card.StatusMessages);
        // Reaches the button list by the Card's layout: the second child of the root Grid, then
        // the first child of that stack; a layout change breaks this path.
        var list = (CollectionView)((VerticalStackLayout)((Grid)card.Content).Children[1]).Children[0];
        Assert.Same(card.ShownCommands, list.ItemsSource);

        // A click runs the command on the item, then the shown commands follow its new state.
        var button = (Button)((DataTemplateSelector)list.ItemTemplate).SelectTemplate(commands[1], list).CreateContent();
        // CreateContent does not bind, so the command is set as the context by hand, as the list
        // would do.
        button.BindingContext = commands[1];
        ((IButtonController)button).SendClicked();

        Assert.True(issue.Read);
        Assert.Equal(["Open", "Read"], card.ShownCommands.Select(o => o.DisplayName));
        Assert.Equal(["Read"], card.StatusMessages);

        // Another card on the same command list keeps the first card's labels as they were.
        var other = new Card { Commands = commands, Item = new Issue() };
        Assert.Equal(["Open", "Mark read", "Not read"], other.ShownCommands.Select(o => o.DisplayName));
        Assert.Equal(["Open", "Read"], card.ShownCommands.Select(o => o.DisplayName));
    }
}

public class DynamicCommandButtonTemplateSelectorTests
{
    [Fact]
    public void The_template_follows_the_command_colour_and_falls_back_to_the_default()
    {
        // Three distinct templates let Assert.Same tell which one was chosen.
        DataTemplate primary = new(), accent = new(), fallback = new();
        var selector = new DynamicCommandButtonTemplateSelector { PrimaryTemplate = primary, AccentTemplate = accent, DefaultTemplate = fallback };
        var container = new ContentView();

        Assert.Same(primary, selector.SelectTemplate(new DynamicCommand { Color = KnownColors.Primary }, container));
        Assert.Same(accent, selector.SelectTemplate(new DynamicCommand { Color = KnownColors.Accent }, container));
        // Colours with no template of their own, such as Warning and Danger, get the default.
        Assert.Same(fallback, selector.SelectTemplate(new DynamicCommand { Color = KnownColors.Warning }, container));
        Assert.Same(fallback, selector.SelectTemplate(new DynamicCommand { Color = KnownColors.Danger }, container));
        // Non-command items are cast directly, so they throw InvalidCastException.
        Assert.Throws<InvalidCastException>(() => selector.SelectTemplate("not a command", container));
    }
}

public class ResponsiveCollectionViewTests
{
    public ResponsiveCollectionViewTests() => TestHost.Init();

    [Fact]
    public void The_span_grows_with_the_width_and_reaches_the_grid_layout()
    {
        var view = new ResponsiveCollectionView();
        // Select is lazy, so each Layout call happens during ToList below, in width order.
        var spans = new[] { 300, 401, 801, 1201, 1601 }.Select(width =>
        {
            view.Layout(new Rect(0, 0, width, 100));
            return (view.Span, ((GridItemsLayout)view.ItemsLayout).Span);
        });

        // Each width just past a multiple of 400 adds one column: 300 gives 1, 401 gives 2, up to
        // 1601 giving 5, and the grid layout's span matches every time.
        Assert.Equal([(1, 1), (2, 2), (3, 3), (4, 4), (5, 5)], spans.ToList());
    }
}

public class PinchToZoomContainerTests
{
    public PinchToZoomContainerTests() => TestHost.Init();

    [Fact]
    public void A_pinch_zooms_around_its_point_and_a_pan_moves_the_zoomed_content_within_the_edges()
    {
        var image = new BoxView();
        var container = new PinchToZoomContainer { Content = image };
        container.Layout(new Rect(0, 0, 200, 200));
        // Both container and content are laid out at 200 by 200, so translations can be traced in
        // pixels.
        image.Layout(new Rect(0, 0, 200, 200));
        var pinch = (IPinchGestureController)container.GestureRecognizers.OfType<PinchGestureRecognizer>().Single();
        var pan = (IPanGestureController)container.GestureRecognizers.OfType<PanGestureRecognizer>().Single();

        pinch.SendPinchStarted(container, new Point(0.5, 0.5));
        pinch.SendPinch(container, 2, new Point(0.5, 0.5));
        // Zooming 2x at the centre of 200-pixel content shifts it by -100 on each axis, keeping
        // the pinch point in place.
        Assert.Equal((2, -100, -100), (image.Scale, image.TranslationX, image.TranslationY));

        pan.SendPanStarted(container, 1);
        pan.SendPan(container, 50, -30, 1);
        // Pan offsets are totals since the pan started, so the start position -100,-100 moves by
        // 50,-30 to -50,-130.
        Assert.Equal((-50, -130), (image.TranslationX, image.TranslationY));
        pan.SendPan(container, 500, -500, 1);
        // At scale 2 the content may move between -200 and 0 on each axis, so -100+500 clamps to 0
        // and -100-500 clamps to -200.
        Assert.Equal((0, -200), (image.TranslationX, image.TranslationY));
    }
}
