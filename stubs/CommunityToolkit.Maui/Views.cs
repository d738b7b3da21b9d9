// Stands in for CommunityToolkit.Maui.MediaElement (a device player): a plain view that holds its
// source and settings; nothing is played here.
namespace CommunityToolkit.Maui.Views;

public abstract class MediaSource
{
    public static implicit operator MediaSource?(string? uri) => string.IsNullOrWhiteSpace(uri) ? null : new UriMediaSource { Uri = new Uri(uri, UriKind.RelativeOrAbsolute) };
}

public sealed class UriMediaSource : MediaSource
{
    public Uri? Uri { get; set; }
    public override string ToString() => Uri?.ToString() ?? string.Empty;
}

public class MediaElement : View
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement));

    public MediaSource? Source { get => (MediaSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public bool ShouldAutoPlay { get; set; }
    public bool ShouldShowPlaybackControls { get; set; }
    public Aspect Aspect { get; set; }
    public double Speed { get; set; }
}
