/*
 * A filter panel that reports search-text edits and view or tag check changes to its owner through
 * one notifier. Initial-letter buttons only write their label into Filter.Text and leave the
 * notification to the search bar. The notifier prefers the bound command and falls back to the
 * plain action.
 */
using Bralarel.App.Pages;
using Maui.BindableProperty.Generator.Core;
using System.Windows.Input;

namespace Bralarel.App.Views;

internal partial class LibraryFilterBox : Microsoft.Maui.Controls.ContentView
{
    public LibraryFilterBox()
    {
        InitializeComponent();
    }

    private void InitialButton_Clicked(object sender, System.EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Button b)
            return;
        // Assumes Filter is set; with no model bound, clicking an initial throws. The search bar
        // is bound to Filter.Text, so its own TextChanged handler raises the change.
        Filter.Text = b.Text;
    }

    private void SearchBar_TextChanged(object sender, Microsoft.Maui.Controls.TextChangedEventArgs e)
    {
        RaiseFilterChanged();
    }


    /// <summary>
    /// The generator turns each of these fields into a bindable property, such as Filter or
    /// IsExpanded, that XAML can bind.
    /// </summary>
    [AutoBindable] private LibraryFilterBoxModel? _filter;
    [AutoBindable] private bool _isExpanded;
    [AutoBindable] private ICommand? _filterChangedCommand;
    [AutoBindable] private System.Action? _filterChangedAction;
    [AutoBindable] private bool _showToggleButton;

    private void Views_CheckedChanged(object sender, CheckedChangedExtendedEventArgs e)
    {
        RaiseFilterChanged();
    }

    private void Tags_CheckedChanged(object sender, CheckedChangedExtendedEventArgs e)
    {
        RaiseFilterChanged();
    }

    private void RaiseFilterChanged()
    {
        // The command runs only when bound and CanExecute is true, and the return stops the action
        // from also firing. With neither set, changes go unreported.
        if (FilterChangedCommand?.CanExecute(null) ?? false)
        {
            FilterChangedCommand.Execute(null);
            return;
        }

        FilterChangedAction?.Invoke();
    }

    private void ToggleButton_Clicked(object sender, System.EventArgs e)
    {
        this.IsExpanded = !this.IsExpanded;
    }
}
