/*
 * An observable node of a checkbox tree whose properties all raise change notifications, with
 * nested nodes in Children. The string constructor takes a view name, looks up its label under the
 * "views." prefix and keeps the raw name as Value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bralarel.App.Views;

partial class CheckBoxExtendedModel : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private object _value;

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private List<CheckBoxExtendedModel> _children = [];

    [ObservableProperty]
    private Client.BaseTypes? _type;

    [ObservableProperty]
    private int _depth = 0;

    public CheckBoxExtendedModel()
    {
    }

    public CheckBoxExtendedModel(string fromViewName)
    {
        Label = Cloud.Dralenex.Shared.Maui.Helpers.LocalizeHelper.Localize("views." + fromViewName);
        Value = fromViewName;
    }
}
