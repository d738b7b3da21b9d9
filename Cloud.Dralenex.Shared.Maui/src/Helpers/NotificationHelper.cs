/*
 * Shows toasts and accept/decline alerts on the main thread, but only when the application has at
 * least one window; each text argument goes through Localize before it is displayed.
 */
using System.Linq;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;


namespace Cloud.Dralenex.Shared.Maui.Helpers;

public static class NotificationHelper
{
    public static async Task ShowToast(string messageOrResourceKey)
    {
        var currentWindow = Application.Current?.Windows.FirstOrDefault();
        // With no window the call returns without showing anything.
        if (currentWindow is null)
            return;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Show goes through SwallowException with no callback, so a failing toast is reported
            // to Sentry unless transient, but never triggers another toast.
            await Toast.Make(LocalizeHelper.Localize(messageOrResourceKey), duration: ToastDuration.Short, 14)
            .Show()
            .SwallowException();
        });
    }
    public static async Task<bool> ShowAcceptDeclineDialog(string titleOrResourceKey, string messageOrResourceKey, string acceptLabelOrResourceKey, string declineLabelOrResourceKey)
    {
        var currentWindow = Application.Current?.Windows.FirstOrDefault();
        // Without a window the dialog counts as declined.
        if (currentWindow is null)
            return false;

        return await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            return await currentWindow.Page?.DisplayAlert(
                        LocalizeHelper.Localize(titleOrResourceKey),
                        LocalizeHelper.Localize(messageOrResourceKey),
                        LocalizeHelper.Localize(acceptLabelOrResourceKey),
                        LocalizeHelper.Localize(declineLabelOrResourceKey));
        });
    }
}
