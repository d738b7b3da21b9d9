/*
 * A check-box tree over a list of models: its CheckedChanged handler clears other checked
 * top-level branches when single selection is off, clears an unchecked box's descendants, then
 * re-raises the event. Replacing Model shifts the left margin by depth.
 */
using Maui.BindableProperty.Generator.Core;

namespace Bralarel.App.Views;

internal partial class CheckBoxTreeView : ContentView
{
    [AutoBindable(OnChanged = nameof(OnModelChanged), DefaultBindingMode = nameof(BindingMode.TwoWay))]
    private List<CheckBoxExtendedModel>? _model;

    [AutoBindable(DefaultBindingMode = nameof(BindingMode.TwoWay))]
    private bool _allowMultipleSelection;

    public event EventHandler<CheckedChangedExtendedEventArgs>? CheckedChanged;
    public int LevelIndent { get; set; } = 10;

    public CheckBoxTreeView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Set during the resets so any re-entrant call to the handler returns at once instead of
    /// clearing again.
    /// </summary>
    bool _suppressCheckedChangeEvents;
    public void CheckBox_CheckedChanged(object sender, CheckedChangedExtendedEventArgs e)
    {
        if(_suppressCheckedChangeEvents)
            return;
        _suppressCheckedChangeEvents = true;

        // unlock other values
        if (!this.AllowMultipleSelection)
        {
            // Skips the sender and any item whose direct children include the sender's value, so
            // its checked parent survives.
            foreach (var item in Model
                .Where(o => o.IsChecked && o.Value != e.Model.Value && o.Children?.Exists(c => c.Value == e.Model.Value) != true))
            {
                RecursiveReset(item);
            }
        }
        // Unchecking a box also unchecks everything beneath it.
        if (!e.Model.IsChecked)
        {
            RecursiveReset(e.Model);
        }
        _suppressCheckedChangeEvents = false;

        CheckedChanged?.Invoke(sender, e);
    }

    

    /// <summary>
    /// Amount currently added to Margin.Left, kept so the next Model change can remove it.
    /// </summary>
    private double _indent;

    /// <summary>
    /// Depth-first; a null Children list ends that branch.
    /// </summary>
    void RecursiveReset(CheckBoxExtendedModel model)
    {
        model.IsChecked = false;
        if (model.Children == null)
            return;
        foreach (var c in model.Children)
        {
            RecursiveReset(c);
        }
    }
    private void OnModelChanged(List<CheckBoxExtendedModel>? value)
    {
        var depth = Model?.FirstOrDefault()?.Depth ?? 0;
        // Indent comes from the first item's Depth, for example depth 2 with LevelIndent 10 adds
        // 20 to the left margin; the indent of an earlier Model is taken off first.
        this.Margin = new Thickness(left: this.Margin.Left - _indent + (depth * LevelIndent), top: this.Margin.Top, right: this.Margin.Right, bottom: this.Margin.Bottom);
        _indent = depth * LevelIndent;
    }
}
internal class CheckedChangedExtendedEventArgs
{

    public CheckBoxExtendedModel Model { get; }

    public CheckedChangedExtendedEventArgs(CheckBoxExtendedModel model)
    {
        this.Model = model;
    }
}
