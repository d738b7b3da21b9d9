namespace Bralarel.App.Pages
{
    internal partial class SeriesPage : ContentPage
    {
        /// <summary>
        /// Plain auto-property, so replacing it later raises no change notification.
        /// </summary>
        public SeriesPageViewModel DefaultViewModel { get; set; }

        public SeriesPage(SeriesPageViewModel seriesPageViewModel)
        {
            // Set before InitializeComponent, so it already holds the view model while the markup
            // loads.
            this.DefaultViewModel = seriesPageViewModel;

            this.InitializeComponent();
        }
    }
}
