/*
 * Awaits tasks so exceptions never reach the caller: a failure is sent to Sentry unless it looks
 * like a transient connectivity error, an optional callback runs, and the caller gets default(T)
 * or false. The short overloads supply a callback that toasts the given message or else the
 * exception message; the Retry ones also pass a Polly policy.
 */
using Polly;
using SentrySdk = Sentry.SentrySdk;

namespace Cloud.Dralenex.Shared.Maui.Helpers;

public static class TaskHelper
{
    /// <summary>
    /// Waits 150, 300 and 450 ms before retries one, two and three.
    /// </summary>
    static readonly Policy _quickIncrementalPolicy = Policy.Handle<Exception>()
        .WaitAndRetry(3, retryAttempt => TimeSpan.FromMilliseconds(retryAttempt * 150));

    public static async Task<T> RetryAndSwallowException<T>(this Task<T> task, string? exceptionMessage = null)
        => await task.SwallowException(_quickIncrementalPolicy, async ex => await NotificationHelper.ShowToast(exceptionMessage ?? ex.Message));

    public static async Task<bool> RetryAndSwallowException(this Task task, string? exceptionMessage = null)
        => await task.SwallowException(_quickIncrementalPolicy, async ex => await NotificationHelper.ShowToast(exceptionMessage ?? ex.Message));

    public static async Task<T> SwallowException<T>(this Task<T> task, string? exceptionMessage = null)
        => await task.SwallowException(exceptionCallBack: async ex => await NotificationHelper.ShowToast(exceptionMessage ?? ex.Message));

    public static async Task<bool> SwallowException<T>(this Task<bool> task, string? exceptionMessage = null)
        => await task.SwallowException(exceptionCallBack: async ex => await NotificationHelper.ShowToast(exceptionMessage ?? ex.Message));

    /// <summary>
    /// On failure the result is default(T), null or zero-like, which callers cannot tell from a
    /// real default result.
    /// </summary>
    public static async Task<T> SwallowException<T>(this Task<T> task, Policy? retryPolicy = null, Action<Exception>? exceptionCallBack = null)
    {
        var innerTask = task;

        if (retryPolicy is not null)
        {
            innerTask = retryPolicy.Execute(async () => await task);
        }

        try
        {
            return await innerTask;
        }
        catch (Exception ex)
        {
            // Only log non-transient exceptions to Sentry. Transient connectivity & protocol errors are common on mobile.
            if (IsTransientConnectivityException(ex) == false)
            {
                SentrySdk.CaptureException(ex);
            }

            // The callback runs after the Sentry step, for transient and non-transient failures
            // alike.
            exceptionCallBack?.Invoke(ex);
        }

        return default(T)!;
    }


    public static async Task<bool> SwallowException(this Task task, Policy? retryPolicy = null, Action<Exception>? exceptionCallBack = null)
    {
        var innerTask = task;

        if (retryPolicy is not null)
        {
            innerTask = retryPolicy.Execute(async () => await task);
        }

        try
        {
            await innerTask;
            // True means the task completed without throwing; false below means an exception was
            // caught.
            return true;
        }
        catch (Exception ex)
        {
            // Only log non-transient exceptions to Sentry. Transient connectivity & protocol errors are common on mobile.
            if (IsTransientConnectivityException(ex) == false)
            {
                SentrySdk.CaptureException(ex);
            }

            exceptionCallBack?.Invoke(ex);
        }

        return false;
    }

    /// <summary>
    /// Walks the InnerException chain, so a socket error wrapped at any depth still counts as
    /// transient; an HttpRequestException with status 500 and no inner exception does not.
    /// </summary>
    public static bool IsTransientConnectivityException(Exception ex)
    {
        // Walk all layers to detect platform-specific protocol wrapper
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (IsTransientConnectivityExceptionCore(current))
                return true;
        }

        return false;
    }

    static bool IsTransientConnectivityExceptionCore(Exception ex)
    {
        // Matches: no HTTP status code, a WebException other than ProtocolError, any
        // SocketException, any cancellation, or the Android Java socket exception found by type
        // name since that type is not referenced here.
        return ex switch
        {
            HttpRequestException httpEx when httpEx.StatusCode is null => true,
            System.Net.WebException webEx when webEx.Status != System.Net.WebExceptionStatus.ProtocolError => true,
            System.Net.Sockets.SocketException => true,
            OperationCanceledException => true,
            _ => ex.GetType().FullName == "Java.Net.SocketException" // Android protocol error fallback
        };
    }
}
