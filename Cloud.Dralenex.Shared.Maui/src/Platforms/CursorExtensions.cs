/*
 * Sets a custom mouse cursor on a MAUI element under WinUI: once the element loads, pointer entry
 * switches its native view to the requested cursor and pointer exit restores the arrow. The cursor
 * is applied by setting the non-public ProtectedCursor property through reflection, and the enum
 * maps to CoreCursorType, falling back to the arrow for unknown values.
 */
using System.Reflection;
using Cloud.Dralenex.Shared.Maui.Behaviors;
using Microsoft.Maui;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.Maui.Platform;
using Windows.UI.Core;

namespace Cloud.Dralenex.Shared.Maui.Platforms;

public static class CursorExtensions
{
    public static void SetCustomCursor(this VisualElement visualElement, CursorIcons cursor, IMauiContext mauiContext)
    {
        // A null context leaves the element's cursor unchanged.
        if (mauiContext == null)
            return;

        // Loaded comes again after each unload; the pointer handlers are hooked once per native view.
        object? hookedView = null;
        visualElement.Loaded += (s, e) =>
        {
            var nativeVisualElement = visualElement.ToPlatform(mauiContext);
            // Only the most recently hooked view is remembered, compared by reference.
            if (nativeVisualElement == hookedView)
                return;
            hookedView = nativeVisualElement;

            nativeVisualElement.PointerEntered += (s, e) =>
            {
                if (s is UIElement uiElement)
                {
                    // A new InputCursor is created on each pointer entry.
                    uiElement.ChangeCursor(InputCursor.CreateFromCoreCursor(new(GetCursor(cursor), 1)));
                }
            };

            nativeVisualElement.PointerExited += (s, e) =>
            {
                if (s is UIElement uiElement)
                {
                    uiElement.ChangeCursor(InputCursor.CreateFromCoreCursor(new(GetCursor(CursorIcons.Arrow), 1)));
                }
            };
        };
    }

    static void ChangeCursor(this UIElement uiElement, InputCursor cursor)
    {
        // ProtectedCursor is protected on UIElement, so it is set via reflection with both public
        // and non-public binding flags.
        typeof(UIElement).InvokeMember("ProtectedCursor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty, null, uiElement, [cursor]);
    }

    static CoreCursorType GetCursor(CursorIcons cursor)
        => cursor switch
        {
            CursorIcons.Hand => CoreCursorType.Hand,
            CursorIcons.IBeam => CoreCursorType.IBeam,
            CursorIcons.Cross => CoreCursorType.Cross,
            CursorIcons.Arrow => CoreCursorType.Arrow,
            CursorIcons.SizeAll => CoreCursorType.SizeAll,
            CursorIcons.Wait => CoreCursorType.Wait,
            CursorIcons.UniversalNo => CoreCursorType.UniversalNo,
            _ => CoreCursorType.Arrow
        };
}
