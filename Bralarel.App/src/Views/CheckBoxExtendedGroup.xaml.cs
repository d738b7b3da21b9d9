/*
 * A checkbox-group view that keeps a list of tree-shaped models consistent when one box toggles.
 * In single-selection mode it unchecks every other checked item and its descendants, and an
 * unchecked item also loses its descendants. It then re-raises the event to listeners. A flag
 * makes nested calls return at once while those resets run.
 */
using Maui.BindableProperty.Generator.Core;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.Generic;
using System.Linq;

namespace Bralarel.App.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
partial class CheckBoxExtendedGroup : ContentView
{
    public event EventHandler<CheckedChangedExtendedEventArgs> CheckedChanged;

    public CheckBoxExtendedGroup()
    {
        InitializeComponent();
    }

    [AutoBindable]
    private List<CheckBoxExtendedModel> _model;

    [AutoBindable]
    private bool _allowMultipleSelection;

    private bool _suppressCheckedChangeEvents;

    public void CheckBox_CheckedChanged(object sender, CheckedChangedExtendedEventArgs e)
    {
        // Calls that arrive while the resets below are running stop here.
        if (_suppressCheckedChangeEvents)
            return;

        this._suppressCheckedChangeEvents = true;

        if (!this.AllowMultipleSelection)
        {
            // clear other items
            foreach (var c in Model.Where(o => o.IsChecked && o.Value != e.Model.Value))
            {
                RecursiveReset(c);
            }
        }

        // uncheck this one and all its children
        if (!e.Model.IsChecked)
            RecursiveReset(e.Model);

        // The flag is cleared before the event is raised, so changes made by listeners are handled
        // again.
        this._suppressCheckedChangeEvents = false;
        CheckedChanged?.Invoke(sender, e);
    }

    // sets an item and all its children to false
    private void RecursiveReset(CheckBoxExtendedModel model)
    {
        model.IsChecked = false;

        // A node with null Children is still unchecked by the line above.
        if (model.Children == null) return;

        foreach (CheckBoxExtendedModel subModel in model.Children)
        {
            RecursiveReset(subModel);
        }
    }
}
