using System.Runtime.InteropServices;

namespace Cloud.Dralenex.Shared.Maui.Platforms.Windows;

/// <summary>
/// user32 calls for the window behind a handle (nCmdShow: 0 hides, 9 restores).
/// </summary>
public static class NativeMethods
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
}
