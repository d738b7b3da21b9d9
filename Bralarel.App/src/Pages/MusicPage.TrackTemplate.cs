/*
 * Builds, in code, the per-item view that lists a track on the music page: a title, an info line
 * with year, number, album and artist, a row of round icon buttons and a progress bar. Each view
 * has two binding sources. Plain paths such as Title, Id and Rating resolve against the item's
 * binding context, the track. Paths starting with DefaultViewModel are bound with the page itself
 * as source, so commands and playback state come from the page. Buttons and link spans pass the
 * track as command parameter, and current-track comparisons decide which of play, pause or resume
 * shows and whether the progress bar appears.
 */
using Bralarel.Client;
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Views;
using MauiIcons.Material.Outlined;
using MauiIcons.Core;
using Microsoft.Maui.Controls.Xaml;
using Cloud.Dralenex.Shared.Maui.Converters;
using Cloud.Dralenex.Shared.Maui.Extensions;

namespace Bralarel.App.Pages;

internal partial class MusicPage : ContentPage
{
    #region Track Template
    /// <summary>
    /// Icons are given by their numeric value in the outlined icon enumeration; changing a number
    /// changes which glyph the matching button shows.
    /// </summary>
    private const MaterialOutlinedIcons SearchLyricsIcon = (MaterialOutlinedIcons)1705;
    private const MaterialOutlinedIcons OpenLyricsIcon = (MaterialOutlinedIcons)1110;
    private const MaterialOutlinedIcons LyricsViewerIcon = (MaterialOutlinedIcons)1184;
    private const MaterialOutlinedIcons DownloadIcon = (MaterialOutlinedIcons)621;
    private const MaterialOutlinedIcons ShareIcon = (MaterialOutlinedIcons)1754;
    private const MaterialOutlinedIcons DownvoteIcon = (MaterialOutlinedIcons)2001;
    private const MaterialOutlinedIcons UpvoteIcon = (MaterialOutlinedIcons)2004;
    private const MaterialOutlinedIcons ReplaceIcon = (MaterialOutlinedIcons)1951;
    private const MaterialOutlinedIcons PlayIcon = (MaterialOutlinedIcons)1508;
    private const MaterialOutlinedIcons PauseIcon = (MaterialOutlinedIcons)1415;

    /// <summary>
    /// Creates the template used to display a single track
    /// </summary>
    private DataTemplate CreateTrackTemplate() => new(CreateTrackView);

    /// <summary>
    /// Builds the view of a single track: its details, its actions and the playback progress
    /// </summary>
    private View CreateTrackView()
    {
        // Read once per view; the same flag sets the grid shape, where the actions go and whether
        // the search and download buttons show.
        bool isDesktop = DeviceInfo.Idiom == DeviceIdiom.Desktop;

        // Track details
        var trackDetails = new VerticalStackLayout();

        var titleLabel = new Label();
        // Bound by path with no source, so it reads from the track set as the view's binding
        // context.
        titleLabel.SetBinding(Label.TextProperty, "Title");
        titleLabel.FontSize = Microsoft.Maui.Controls.Device.GetNamedSize(NamedSize.Title, typeof(Label));
        titleLabel.VerticalOptions = LayoutOptions.Center;
        trackDetails.Children.Add(titleLabel);

        // The spans form one line in the order Year #Number, localized ofAlbum, AlbumName,
        // localized by, ArtistName; the single-space spans keep these parts apart, and only the
        // number is bold.
        var formattedText = new FormattedString();
        formattedText.Spans.Add(CreateBoundSpan("Year"));
        formattedText.Spans.Add(new Span { Text = " " });
        formattedText.Spans.Add(new Span { Text = "#" });
        var numberSpan = CreateBoundSpan("Number");
        numberSpan.FontAttributes = FontAttributes.Bold;
        formattedText.Spans.Add(numberSpan);
        formattedText.Spans.Add(new Span { Text = " " });
        formattedText.Spans.Add(CreateLocalizedSpan("ui.ofAlbum"));
        formattedText.Spans.Add(new Span { Text = " " });
        // Album and artist names are tappable and run the page's SameAlbumAsCommand or
        // SameArtistAsCommand with this track as parameter.
        formattedText.Spans.Add(CreateLinkSpan("AlbumName", "DefaultViewModel.SameAlbumAsCommand"));
        formattedText.Spans.Add(new Span { Text = " " });
        formattedText.Spans.Add(CreateLocalizedSpan("ui.by"));
        formattedText.Spans.Add(new Span { Text = " " });
        formattedText.Spans.Add(CreateLinkSpan("ArtistName", "DefaultViewModel.SameArtistAsCommand"));

        // WordWrap lets the info line continue on further lines when the width is too small.
        var infoLabel = new Label
        {
            LineBreakMode = LineBreakMode.WordWrap,
            FormattedText = formattedText
        };
        trackDetails.Children.Add(infoLabel);

        // Layout depends on the device idiom
        var trackGrid = new Grid
        {
            RowDefinitions = isDesktop
                ? new RowDefinitionCollection { new RowDefinition(GridLength.Star) }
                : new RowDefinitionCollection { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = isDesktop
                ? new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
                : new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star) }
        };
        // Details take the default row 0 and column 0, which is the star-sized cell in both
        // layouts.
        trackGrid.Children.Add(trackDetails);

        // Track actions
        var trackActions = new HorizontalStackLayout
        {
            Spacing = 5,
            HorizontalOptions = LayoutOptions.End
        };
        // On desktop the actions sit beside the details in the auto-sized second column of the
        // single row; otherwise they go under the details in the auto-sized second row, aligned to
        // the end.
        Grid.SetRow(trackActions, isDesktop ? 0 : 1);
        Grid.SetColumn(trackActions, isDesktop ? 1 : 0);

        var searchOnGeniusLyrics = CreateActionButton(SearchLyricsIcon, "DefaultViewModel.SearchOnGeniusLyricsCommand", "actions.searchGeniusLyrics");
        // Visibility is set once from the idiom when the view is built, not bound, so it never
        // changes afterwards.
        searchOnGeniusLyrics.IsVisible = isDesktop;
        trackActions.Children.Add(searchOnGeniusLyrics);

        var openOnGeniusLyrics = CreateActionButton(OpenLyricsIcon, "DefaultViewModel.OpenOnGeniusLyricsCommand", "actions.openOnGeniusLyrics");
        // Both lyrics buttons appear only when the track's GeniusLyricsId is not null.
        openOnGeniusLyrics.SetBinding(VisualElement.IsVisibleProperty, new Binding("GeniusLyricsId", converter: new IsNotNullConverter()));
        trackActions.Children.Add(openOnGeniusLyrics);

        var openLyricsViewer = CreateActionButton(LyricsViewerIcon, "DefaultViewModel.OpenLyricsViewerCommand", "actions.openLyricsViewer");
        openLyricsViewer.SetBinding(VisualElement.IsVisibleProperty, new Binding("GeniusLyricsId", converter: new IsNotNullConverter()));
        trackActions.Children.Add(openLyricsViewer);

        var downloadTrack = CreateActionButton(DownloadIcon, "DefaultViewModel.DownloadTrackCommand", "actions.downloadTrack");
        downloadTrack.IsVisible = isDesktop;
        trackActions.Children.Add(downloadTrack);

        var shareButton = CreateActionButton(ShareIcon, "DefaultViewModel.ShareTrackCommand", "actions.shareTrack");
        trackActions.Children.Add(shareButton);

        // A track can be downvoted while its rating is not negative
        var downvoteButton = CreateActionButton(DownvoteIcon, "DefaultViewModel.DownvoteTrackCommand", "actions.downvoteTrack");
        // Downvote is enabled when Rating >= 0 and upvote when Rating <= 0: with Rating 1 only
        // downvote works, with 0 both work, with -1 only upvote works.
        downvoteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("Rating", converter: new CompareConverter
        {
            TrueObject = true,
            FalseObject = false,
            ComparisonOperator = CompareConverter.OperatorType.GreaterOrEqual,
            ComparingValue = 0L
        }));
        trackActions.Children.Add(downvoteButton);

        // A track can be upvoted while its rating is not positive
        var upvoteButton = CreateActionButton(UpvoteIcon, "DefaultViewModel.UpvoteTrackCommand", "actions.upvoteTrack");
        upvoteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("Rating", converter: new CompareConverter
        {
            TrueObject = true,
            FalseObject = false,
            ComparisonOperator = CompareConverter.OperatorType.SmallerOrEqual,
            ComparingValue = 0L
        }));
        trackActions.Children.Add(upvoteButton);

        var replaceTrack = CreateActionButton(ReplaceIcon, "DefaultViewModel.ReplaceTrackCommand", "actions.replaceTrack");
        trackActions.Children.Add(replaceTrack);

        // Play is shown for every track but the current one
        var playButton = CreateActionButton(PlayIcon, "DefaultViewModel.PlayTrackCommand", "actions.play", primary: true);
        // Visible when the page's current track id differs from this track's Id, so play is hidden
        // only on the current track's row.
        playButton.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
        {
            Converter = new AreNotEqualConverter(),
            Bindings = { CreateCurrentTrackIdBinding(), new Binding("Id") }
        });
        trackActions.Children.Add(playButton);

        // Pause is shown for the current track while it is playing
        var pauseButton = CreateActionButton(PauseIcon, "DefaultViewModel.PauseTrackCommand", "actions.pause", withParameter: false, primary: true);
        // Pause takes no command parameter and is visible when this track is current and the
        // page's CurrentTrackIsPaused is false.
        pauseButton.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
        {
            Converter = new AndConverter(),
            Bindings =
            {
                CreateIsCurrentTrackBinding(),
                new Binding("DefaultViewModel.CurrentTrackIsPaused", converter: new InvertedBoolConverter(), source: this)
            }
        });
        trackActions.Children.Add(pauseButton);

        // Resume is shown for the current track while it is paused
        var resumeTrackButton = CreateActionButton(PlayIcon, "DefaultViewModel.ResumeTrackCommand", "actions.play", withParameter: false, primary: true);
        // Visible when this track is current and paused; together with pause, exactly one of the
        // two shows on the current track's row while play is hidden there.
        resumeTrackButton.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
        {
            Converter = new AndConverter(),
            Bindings =
            {
                CreateIsCurrentTrackBinding(),
                new Binding("DefaultViewModel.CurrentTrackIsPaused", source: this)
            }
        });
        trackActions.Children.Add(resumeTrackButton);

        trackGrid.Children.Add(trackActions);

        // Playback progress of the current track
        var progressBar = new ProgressBar { Margin = new Thickness(0, 5, 0, 0) };
        // Progress comes from the page's single current-track value; every track view binds it,
        // but only the current track's bar is visible.
        progressBar.SetBinding(ProgressBar.ProgressProperty, new Binding("DefaultViewModel.CurrentTrackProgress", source: this));
        progressBar.SetBinding(VisualElement.IsVisibleProperty, CreateIsCurrentTrackBinding());

        // Fill stretches the root across the item's width, which the end-aligned action row relies
        // on to sit at the far edge.
        var root = new VerticalStackLayout { HorizontalOptions = LayoutOptions.Fill };
        root.Children.Add(trackGrid);
        root.Children.Add(progressBar);
        return root;
    }

    /// <summary>
    /// Creates a round icon button bound to a command of the page's view model
    /// </summary>
    private Button CreateActionButton(MaterialOutlinedIcons icon, string commandPath, string toolTipKey, bool withParameter = true, bool primary = false)
    {
        // Default classes for a secondary action button.
        var button = new Button { StyleClass = new List<string> { "WithIcon", "Round" } };
        button.Icon(icon);
        button.SetBinding(Button.CommandProperty, new Binding(commandPath, source: this));
        if (withParameter)
        {
            // The path "." binds the parameter to the binding context itself, the whole track
            // object.
            button.SetBinding(Button.CommandParameterProperty, ".");
        }
        // The tooltip is set once from the localized value rather than bound.
        button.SetValue(ToolTipProperties.TextProperty, Localize(toolTipKey));
        if (primary)
        {
            // Replaces the whole class list, so WithIcon and Round are repeated alongside Primary
            // and Large.
            button.StyleClass = new List<string> { "Primary", "WithIcon", "Round", "Large" };
        }
        return button;
    }

    private static Span CreateBoundSpan(string path)
    {
        var span = new Span();
        // Binds against the span's inherited binding context, the track.
        span.SetBinding(Span.TextProperty, path);
        return span;
    }

    private static Span CreateLocalizedSpan(string resourceKey)
    {
        var span = new Span();
        // The text is fixed at build time from Localize and is not bound.
        span.SetValue(Span.TextProperty, Localize(resourceKey));
        return span;
    }

    /// <summary>
    /// Creates an underlined, bold span that runs a command of the page's view model with the track when tapped
    /// </summary>
    private Span CreateLinkSpan(string textPath, string commandPath)
    {
        var span = CreateBoundSpan(textPath);
        span.TextDecorations = TextDecorations.Underline;
        span.FontAttributes = FontAttributes.Bold;

        // Command and parameter bindings mirror CreateActionButton: the command comes from the
        // page and the parameter is the track.
        var tapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, source: this));
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        span.GestureRecognizers.Add(tapGesture);
        return span;
    }

    /// <summary>
    /// Source is the page, so the path walks DefaultViewModel, then CurrentTrack, then Id; a new
    /// Binding is returned on each call, so each MultiBinding gets its own instance.
    /// </summary>
    private Binding CreateCurrentTrackIdBinding() => new("DefaultViewModel.CurrentTrack.Id", source: this);

    /// <summary>
    /// The converter gets the current track id first and the item's Id second; the result drives
    /// pause, resume and the progress bar.
    /// </summary>
    private MultiBinding CreateIsCurrentTrackBinding() => new()
    {
        Converter = new AreEqualConverter(),
        Bindings = { CreateCurrentTrackIdBinding(), new Binding("Id") }
    };

    /// <summary>
    /// Sets the key on a new LocalizeExtension and calls ProvideValue directly, returning whatever
    /// that call yields while the view is being built; tooltips and localized spans both use it.
    /// </summary>
    private static object Localize(string resourceKey)
    {
        var extension = new LocalizeExtension();
        extension.SetValue(LocalizeExtension.ResourceKeyProperty, resourceKey);
        return ((IMarkupExtension)extension).ProvideValue(null!);
    }
    #endregion
}
