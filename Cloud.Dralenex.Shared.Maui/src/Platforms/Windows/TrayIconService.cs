/*
 * Puts a notification-area icon up for a window handle, with an optional localized context menu;
 * double-click and each menu item call ShowWindow on that handle and bring it to the foreground,
 * and Dispose hides and releases the icon.
 */
using System.Drawing;
using System.Windows.Forms;
using Cloud.Dralenex.Shared.Maui.Helpers;

namespace Cloud.Dralenex.Shared.Maui.Platforms.Windows;

public class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly IntPtr _hwnd;
    public TrayIconService(IntPtr hwnd, Icon? icon = null, List<MenuAction>? actions = null)
    {
        _hwnd = hwnd;
        // Without an icon the default system application icon is used.
        _notifyIcon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Visible = true,
            Text = "My MAUI App"
        };

        if(actions is not null)
        {
            var contextMenu = new ContextMenuStrip();
            foreach (var action in actions)
            {
                // Each item brings the window forward before running its action; titles are
                // localized once, when the menu is built.
                contextMenu.Items.Add(LocalizeHelper.Localize(action.Title), null, delegate (object? _, EventArgs _)
                {
                    NativeMethods.ShowWindow(_hwnd, 9);
                    NativeMethods.SetForegroundWindow(_hwnd);

                    action.OnClick.Invoke();
                });
            }
            _notifyIcon.ContextMenuStrip = contextMenu;

        }

        _notifyIcon.DoubleClick += (_, _) =>
        {
            NativeMethods.ShowWindow(_hwnd, 9);
            NativeMethods.SetForegroundWindow(_hwnd);
        };
    }

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}

public record struct MenuAction(string Title, Action OnClick);
