// Stands in for CommunityToolkit.Maui's Toast and Snackbar (device UI): here they print their text
// to the console, "toast: <text>" and "snackbar: <text>".
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        string Text { get; }
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Toast : IToast
    {
        public string Text { get; init; } = string.Empty;
        public ToastDuration Duration { get; init; }
        public double TextSize { get; init; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
            => new Toast { Text = message, Duration = duration, TextSize = textSize };

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"toast: {Text}");
            return Task.CompletedTask;
        }
    }

    public static class SnackbarVisualElementExtensions
    {
        public static Task DisplaySnackbar(this VisualElement? visualElement, string message, Action? action = null, string actionButtonText = "OK", TimeSpan? duration = null, CancellationToken token = default)
        {
            Console.WriteLine($"snackbar: {message}");
            return Task.CompletedTask;
        }
    }
}
