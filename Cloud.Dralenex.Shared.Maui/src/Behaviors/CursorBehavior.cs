#if WINDOWS
using Cloud.Dralenex.Shared.Maui.Platforms;
#endif

namespace Cloud.Dralenex.Shared.Maui.Behaviors;

public enum CursorIcons
{
    Arrow,
    Hand,
    IBeam,
    Cross,
    SizeAll,
    Wait,
    UniversalNo,
}

/// <summary>
/// Attached property: CursorBehavior.Cursor="Hand" shows that cursor over the element (Windows).
/// </summary>
public static class CursorBehavior
{
    public static readonly BindableProperty CursorProperty = BindableProperty.CreateAttached("Cursor", typeof(CursorIcons), typeof(CursorBehavior), CursorIcons.Arrow, propertyChanged: OnCursorChanged);

    public static CursorIcons GetCursor(BindableObject view) => (CursorIcons)view.GetValue(CursorProperty);

    public static void SetCursor(BindableObject view, CursorIcons value) => view.SetValue(CursorProperty, value);

    static void OnCursorChanged(BindableObject bindable, object oldValue, object newValue)
    {
#if WINDOWS
        // With the element's own context once it has a handler: another context would make it a
        // second native view instead of finding the shown one.
        if (bindable is VisualElement visualElement)
            visualElement.HandlerChanged += (_, _) => visualElement.SetCustomCursor((CursorIcons)newValue, visualElement.Handler?.MauiContext);
#endif
    }
}
