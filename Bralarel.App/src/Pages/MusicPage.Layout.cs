/*
 * Builds the music page in code: a localized title with a refresh command, a filter panel, a
 * scrolling templated track list, and a player bar with volume and pause/resume controls, all
 * bound through the page itself as binding context.
 */
using System.Collections.Generic;
using Bralarel.App.Views;
using Cloud.Dralenex.Shared.Maui.Converters;
using Cloud.Dralenex.Shared.Maui.Extensions;
using Cloud.Dralenex.Shared.Maui.Views;
using CommunityToolkit.Maui.Converters;
using MauiIcons.Core;
using MauiIcons.Material.Outlined;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;

namespace Bralarel.App.Pages;

internal partial class MusicPage : ContentPage
{
    /// <summary>
    /// Pause shows when a current track exists and is not paused, while resume shows when there is
    /// no track or it is paused, so the two visibility conditions are complements and one button
    /// appears at a time.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(
nameof(ThePage))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(
nameof(PauseButton))]
    private void InitializeComponent()
    {
        static object FindResource(string key) => Application.Current!.Resources[key];

        static object Localize(string resourceKey)
        {
            var localizer = new LocalizeExtension();
            localizer.SetValue(LocalizeExtension.ResourceKeyProperty, resourceKey);
            return ((IMarkupExtension)localizer).ProvideValue(null!);
        }

        static BindingBase IconBinding(MaterialOutlinedIcons icon, BindableObject target, BindableProperty property)
        {
            var iconExtension = new MaterialOutlinedExtension();
            iconExtension.SetValue(BaseIconExtension<MaterialOutlinedIcons>.IconProperty, icon);
            var serviceProvider = new XamlServiceProvider();
            serviceProvider.Add(typeof(IProvideValueTarget), new ValueTargetProvider(target, property));
            return ((IMarkupExtension<BindingBase>)iconExtension).ProvideValue(serviceProvider);
        }

        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("ThePage", this);
        if (this.StyleId == null)
            this.StyleId = "ThePage";

        var pauseButton = new Button();
        nameScope.RegisterName("PauseButton", pauseButton);
        if (pauseButton.StyleId == null)
            pauseButton.StyleId = "PauseButton";

        ThePage = this;
        PauseButton = pauseButton;

        BindingContext = this;

        // Title view
        var pageTitle = new PageTitle();
        pageTitle.SetValue(PageTitle.LabelProperty, Localize("ui.music"));
        pageTitle.SetValue(PageTitle.IconProperty, MaterialOutlinedIcons.LibraryMusic);
        pageTitle.SetBinding(PageTitle.RefreshCommandProperty, "DefaultViewModel.LoadTracksCommand");
        var titleGrid = new Grid();
        titleGrid.Children.Add(pageTitle);
        Shell.SetTitleView(this, titleGrid);

        // Layout with filter panel and main content
        var layoutGrid = new Grid();
        layoutGrid.SetValue(VisualElement.StyleProperty, FindResource("LibraryLayoutGrid"));

        var filterBorder = new Border();
        filterBorder.SetValue(VisualElement.StyleProperty, FindResource("DefaultBorder"));
        var filterBox = new LibraryFilterBox();
        filterBox.SetValue(VisualElement.StyleProperty, FindResource("LibraryLayoutGridFilterBox"));
        filterBox.SetBinding(LibraryFilterBox.FilterProperty, "DefaultViewModel.Filter");
        filterBox.SetBinding(LibraryFilterBox.FilterChangedCommandProperty, "DefaultViewModel.FilterChangedCommand");
        filterBorder.Content = filterBox;
        layoutGrid.Children.Add(filterBorder);

        var mainContentGrid = new Grid();
        mainContentGrid.SetValue(VisualElement.StyleProperty, FindResource("LibraryLayoutGridMainContent"));
        mainContentGrid.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Star),
            new RowDefinition(GridLength.Auto));

        // Track list
        var tracksBorder = new Border();
        tracksBorder.SetValue(VisualElement.StyleProperty, FindResource("DefaultBorder"));
        Grid.SetRow(tracksBorder, 0);
        var tracksLayout = new StackLayout();
        tracksLayout.SetBinding(BindableLayout.ItemsSourceProperty, "DefaultViewModel.Tracks");
        tracksLayout.Spacing = 5;
        var trackTemplate = CreateTrackTemplate();
        BindableLayout.SetItemTemplate(tracksLayout, trackTemplate);
        var tracksScrollView = new ScrollView
        {
            Content = tracksLayout
        };
        tracksBorder.Content = tracksScrollView;
        mainContentGrid.Children.Add(tracksBorder);

        // Player bar
        var playerBorder = new Border();
        playerBorder.SetValue(VisualElement.StyleProperty, FindResource("DefaultBorder"));
        Grid.SetRow(playerBorder, 1);
        var playerLayout = new HorizontalStackLayout
        {
            Spacing = 5,
            HorizontalOptions = LayoutOptions.End
        };

        var volumeLayout = new HorizontalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center
        };
        var volumeDownLabel = new Label();
        volumeDownLabel.SetBinding(Label.TextProperty, IconBinding(MaterialOutlinedIcons.VolumeDown, volumeDownLabel, Label.TextProperty));
        volumeDownLabel.FontSize = 24;
        volumeDownLabel.VerticalOptions = LayoutOptions.Center;
        volumeLayout.Children.Add(volumeDownLabel);

        var volumeSlider = new Slider();
        volumeSlider.Maximum = 1;
        volumeSlider.Minimum = 0;
        volumeSlider.SetBinding(Slider.ValueProperty, "DefaultViewModel.Volume");
        volumeSlider.WidthRequest = 100;
        volumeSlider.VerticalOptions = LayoutOptions.Center;
        volumeLayout.Children.Add(volumeSlider);

        var volumeUpLabel = new Label();
        volumeUpLabel.SetBinding(Label.TextProperty, IconBinding(MaterialOutlinedIcons.VolumeUp, volumeUpLabel, Label.TextProperty));
        volumeUpLabel.FontSize = 24;
        volumeUpLabel.VerticalOptions = LayoutOptions.Center;
        volumeLayout.Children.Add(volumeUpLabel);
        playerLayout.Children.Add(volumeLayout);

        pauseButton.SetBinding(Button.ImageSourceProperty, IconBinding(MaterialOutlinedIcons.Pause, pauseButton, Button.ImageSourceProperty));
        pauseButton.SetBinding(Button.CommandProperty, new Binding("DefaultViewModel.PauseTrackCommand", source: this));
        pauseButton.SetValue(ToolTipProperties.TextProperty, Localize("actions.pause"));
        pauseButton.StyleClass = new List<string>(4) { "Primary", "WithIcon", "Round", "Large" };
        var pauseVisibleBinding = new MultiBinding
        {
            Converter = new AndConverter()
        };
        pauseVisibleBinding.Bindings.Add(new Binding("DefaultViewModel.CurrentTrack", converter: new IsNotNullConverter()));
        pauseVisibleBinding.Bindings.Add(new Binding("DefaultViewModel.CurrentTrackIsPaused", converter: new InvertedBoolConverter()));
        pauseButton.SetBinding(VisualElement.IsVisibleProperty, pauseVisibleBinding);
        playerLayout.Children.Add(pauseButton);

        var resumeButton = new Button();
        resumeButton.SetBinding(Button.ImageSourceProperty, IconBinding(MaterialOutlinedIcons.PlayArrow, resumeButton, Button.ImageSourceProperty));
        resumeButton.SetBinding(Button.CommandProperty, new Binding("DefaultViewModel.ResumeTrackCommand", source: this));
        resumeButton.SetValue(ToolTipProperties.TextProperty, Localize("actions.play"));
        resumeButton.StyleClass = new List<string>(4) { "Primary", "WithIcon", "Round", "Large" };
        var resumeVisibleBinding = new MultiBinding
        {
            Converter = new OrConverter()
        };
        resumeVisibleBinding.Bindings.Add(new Binding("DefaultViewModel.CurrentTrack", converter: new IsNullConverter()));
        resumeVisibleBinding.Bindings.Add(new Binding("DefaultViewModel.CurrentTrackIsPaused"));
        resumeButton.SetBinding(VisualElement.IsVisibleProperty, resumeVisibleBinding);
        playerLayout.Children.Add(resumeButton);

        playerBorder.Content = playerLayout;
        mainContentGrid.Children.Add(playerBorder);

        layoutGrid.Children.Add(mainContentGrid);
        this.SetValue(ContentPage.ContentProperty, layoutGrid);
    }
}
