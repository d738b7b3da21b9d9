// Stands in for CommunityToolkit.Maui.MediaElement (a device player): a plain view that holds its
// source and settings; nothing is played here.
namespace CommunityToolkit.Maui.Views;

public abstract class MediaSource
{
    public static MediaSource? FromUri(string? uri) => string.IsNullOrWhiteSpace(uri) ? null : new UriMediaSource { Uri = new Uri(uri, UriKind.RelativeOrAbsolute) };
    public static implicit operator MediaSource?(string? uri) => FromUri(uri);
    public static implicit operator MediaSource?(Uri? uri) => uri is null ? null : new UriMediaSource { Uri = uri };
}

public sealed class UriMediaSource : MediaSource
{
    public Uri? Uri { get; set; }
    public override string ToString() => Uri?.ToString() ?? string.Empty;
}

public class MediaElement : View
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement));
    public static readonly BindableProperty ShouldAutoPlayProperty = BindableProperty.Create(nameof(ShouldAutoPlay), typeof(bool), typeof(MediaElement), false);
    public static readonly BindableProperty ShouldShowPlaybackControlsProperty = BindableProperty.Create(nameof(ShouldShowPlaybackControls), typeof(bool), typeof(MediaElement), true);
    public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(MediaElement), Aspect.AspectFit);
    public static readonly BindableProperty SpeedProperty = BindableProperty.Create(nameof(Speed), typeof(double), typeof(MediaElement), 1.0);

    public MediaSource? Source { get => (MediaSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public bool ShouldAutoPlay { get => (bool)GetValue(ShouldAutoPlayProperty); set => SetValue(ShouldAutoPlayProperty, value); }
    public bool ShouldShowPlaybackControls { get => (bool)GetValue(ShouldShowPlaybackControlsProperty); set => SetValue(ShouldShowPlaybackControlsProperty, value); }
    public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    public double Speed { get => (double)GetValue(SpeedProperty); set => SetValue(SpeedProperty, value); }
}
