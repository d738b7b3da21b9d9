namespace Cloud.Dralenex.Shared.Maui.Views;

/// <summary>
/// Holds one view: a pinch scales it (1x to 8x) around the pinch point, a pan moves it while it is
/// zoomed. The content never leaves an uncovered edge inside the container.
/// </summary>
public class PinchToZoomContainer : ContentView
{
    const double MaxScale = 8;
    double _panStartX, _panStartY;

    public PinchToZoomContainer()
    {
        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += OnPinchUpdated;
        GestureRecognizers.Add(pinch);

        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPanUpdated;
        GestureRecognizers.Add(pan);
    }

    void OnPinchUpdated(object? sender, PinchGestureUpdatedEventArgs e)
    {
        if (Content == null) return;

        if (e.Status == GestureStatus.Started)
        {
            Content.AnchorX = 0;
            Content.AnchorY = 0;
        }
        else if (e.Status == GestureStatus.Running)
        {
            var oldScale = Content.Scale;
            var newScale = Math.Clamp(oldScale * e.Scale, 1, MaxScale);
            // The content point under the pinch origin stays under it.
            var originX = e.ScaleOrigin.X * Width - Content.X;
            var originY = e.ScaleOrigin.Y * Height - Content.Y;
            Content.Scale = newScale;
            MoveTo(originX - (originX - Content.TranslationX) * newScale / oldScale,
                   originY - (originY - Content.TranslationY) * newScale / oldScale);
        }
    }

    void OnPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        if (Content == null || Content.Scale <= 1) return;

        if (e.StatusType == GestureStatus.Started)
        {
            _panStartX = Content.TranslationX;
            _panStartY = Content.TranslationY;
        }
        else if (e.StatusType == GestureStatus.Running)
        {
            MoveTo(_panStartX + e.TotalX, _panStartY + e.TotalY);
        }
    }

    void MoveTo(double x, double y)
    {
        Content.TranslationX = Math.Clamp(x, Math.Min(0, Content.Width - Content.Width * Content.Scale), 0);
        Content.TranslationY = Math.Clamp(y, Math.Min(0, Content.Height - Content.Height * Content.Scale), 0);
    }
}
