namespace Bralarel.App.Pages
{
    internal partial class BooksPage : ContentPage
    {
        public BooksPage(BooksPageViewModel defaultViewModel)
        {
            // Assigned before InitializeComponent, so anything the loaded XAML reads from this
            // property is already set.
            DefaultViewModel = defaultViewModel;
            InitializeComponent();
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public BooksPageViewModel DefaultViewModel { get; private set; }
    }
}
