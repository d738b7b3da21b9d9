/*
 * Chooses a button's data template from a command's color, falling back to the default template.
 */
using Cloud.Dralenex.Shared.Maui.Models;

namespace Cloud.Dralenex.Shared.Maui.Views;

public class DynamicCommandButtonTemplateSelector : DataTemplateSelector
{
    public DataTemplate? PrimaryTemplate { get; set; }
    public DataTemplate? AccentTemplate { get; set; }
    public DataTemplate? WarningTemplate { get; set; }
    public DataTemplate? DefaultTemplate { get; set; }

    protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
    {
        // A hard cast, so any item other than a command throws an invalid cast exception.
        var dynamicCommand = (DynamicCommand)item;

        // An unset color-specific template, or an unknown color, yields DefaultTemplate, which may
        // itself be null.
        return dynamicCommand.Color switch
        {
            KnownColors.Primary => PrimaryTemplate ?? DefaultTemplate,
            KnownColors.Warning => WarningTemplate ?? DefaultTemplate,
            KnownColors.Accent => AccentTemplate ?? DefaultTemplate,
            _ => DefaultTemplate
        };
    }
}
