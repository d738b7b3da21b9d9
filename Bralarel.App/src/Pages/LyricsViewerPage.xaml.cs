/*
 * Shows a track's lyrics as one label per line inside a stack the page hands to its view model,
 * with the font size kept in storage. Setting Track or changing FontSize rebuilds the labels, but
 * nothing is drawn until the page has assigned TheStack.
 */
using System;
using System.Collections.Generic;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using MauiIcons.Material.Outlined;


namespace Bralarel.App.Pages;

internal partial class LyricsViewerPageViewModel : ObservableObject
{
    private Track _track;
    private readonly GlobalStateService _globalStateService;

    internal Microsoft.Maui.Controls.VerticalStackLayout TheStack { get; set; }
    internal Microsoft.Maui.Controls.ScrollView TheScrollView { get; set; }

    public Track Track
    {
        get => _track;
        set
        {
            _track = value;
            // Runs before the change notification; even assigning the same track rebuilds the
            // labels.
            Render();
            OnPropertyChanged(nameof(Track));
        }
    }

    private float _fontSize = 15f;
    public float FontSize
    {
        get => _fontSize;
        set
        {
            // Skips the storage write and the rebuild when the size is unchanged.
            if (_fontSize == value)
            {
                return;
            }
            _fontSize = value;
            BaseStateService.SetToStorage("LyricsViewerPageViewModel.FontSize", _fontSize);
            OnPropertyChanged(nameof(FontSize));
            Render();
        }
    }

    private void Render()
    {
        // Without a stack or lyrics, the existing labels are left as they are.
        if (TheStack is null || string.IsNullOrEmpty(Track?.GeniusLyricsLyrics))
        {
            return;
        }
        // Cleared first so a rebuild does not append a second copy of the lines.
        TheStack.Children.Clear();

        // Removing empty entries keeps "\r\n" from making blank labels; "a\r\n\r\nb" gives just
        // "a" and "b", so stanza gaps are dropped too.
        foreach (var line in Track.GeniusLyricsLyrics.Split(
            ['\n', '\r'],
            System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Each line is read as HTML; the bottom margin is half the font size, 7.5 at the
            // default 15.
            var label = new Microsoft.Maui.Controls.Label
            {
                Text = line,
                TextType = Microsoft.Maui.TextType.Html,
                FontSize = FontSize,
                FontFamily = "GandhiSerifRegular",
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.None,
                Margin = new Microsoft.Maui.Thickness { Bottom = FontSize / 2 }
            };

            TheStack.Children.Add(label);
        }
    }

    public LyricsViewerPageViewModel(GlobalStateService globalStateService)
    {
        _globalStateService = globalStateService;
        LoadState();
    }

    private void LoadState()
    {
        // Falls back to 15 when nothing is stored; TheStack is not set yet, so Render does nothing
        // here.
        FontSize = BaseStateService.GetFromStorage("LyricsViewerPageViewModel.FontSize", FontSize);
    }
}

internal partial class LyricsViewerPage : Microsoft.Maui.Controls.ContentPage, Microsoft.Maui.Controls.IQueryAttributable
{
    public LyricsViewerPageViewModel DefaultViewModel { get; set; }
    public LyricsViewerPage(LyricsViewerPageViewModel defaultViewModel)
    {
        DefaultViewModel = defaultViewModel;
        InitializeComponent();

        DefaultViewModel.TheStack = this.TheStack;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Keeps the current track when the query has no "track" entry.
        DefaultViewModel.Track = (Track)IDictionaryHelper.GetValueByKeyOrDefault(query, "track", (object)DefaultViewModel.Track);
    }
}
