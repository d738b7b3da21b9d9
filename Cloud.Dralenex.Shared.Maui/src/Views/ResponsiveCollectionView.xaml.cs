/*
 * Chooses a column count from the allocated width each time the view is sized, and raises a change
 * notification so bindings on Span update.
 */
namespace Cloud.Dralenex.Shared.Maui.Views;

public partial class ResponsiveCollectionView : CollectionView
{
    public double Span { get; set; } = 1;

    public ResponsiveCollectionView()
    {
        InitializeComponent();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        if (width < 0) return;

        // Bounds are exclusive: a width of 900 gives 3, and exactly 400 gives 1.
        Span = width switch
        {
            > 1600 => 5,
            > 1200 => 4,
            > 800 => 3,
            > 400 => 2,
            _ => 1,
        };

        OnPropertyChanged(nameof(Span));
    }
}
