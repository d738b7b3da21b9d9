// Stands in for CommunityToolkit.Maui's Toast and Snackbar (device UI): here they print their text
// to the console, "toast: <text>" and "snackbar: <text>".
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Toast(string text)
    {
        public static Toast Make(string message, ToastDuration duration, double textSize) => new(message);

        public Task Show()
        {
            Console.WriteLine($"toast: {text}");
            return Task.CompletedTask;
        }
    }

    public static class SnackbarVisualElementExtensions
    {
        public static Task DisplaySnackbar(this VisualElement? visualElement, string message)
        {
            Console.WriteLine($"snackbar: {message}");
            return Task.CompletedTask;
        }
    }
}
