/*
 * Checks the task helpers and the localizer against the shared test host. A faulted task must come
 * back as its type's default (or false) with one toast printed to the console, while a task that
 * succeeds passes through silently. A task handed in already started is awaited once, whatever the
 * retry policy says. Localization reads dotted keys as paths in the current UI language's file,
 * falls back to the key itself and fills placeholders from an object's properties.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Polly;

namespace Cloud.Dralenex.Shared.Maui.Tests;

public class TaskHelperTests
{
    /// <summary>
    /// Calling Init runs TestHost's static constructor, which installs the dispatcher, in-memory
    /// preferences and the app window before any helper runs.
    /// </summary>
    public TaskHelperTests() => TestHost.Init();

    [Fact]
    public async Task A_failure_is_swallowed_into_default_and_toasted_with_the_localized_message_or_its_own()
    {
        // The -1 start value makes the later check meaningful: 0 can only come from the helper
        // returning default(int) for the faulted task.
        int result = -1;
        var output = await TestHost.CaptureConsoleAsync(async () =>
            result = await Task.FromException<int>(new InvalidOperationException("boom")).RetryAndSwallowException("messages.failed"));
        Assert.Equal(0, result);
        // The key "messages.failed" is localized before toasting, so the console shows the
        // translated text rather than the key.
        Assert.Equal("toast: Something failed", output.Trim());

        var ok = true;
        // Without a message key, the toast falls back to the exception's own message, here "boom",
        // and a non-generic task reports failure as false.
        output = await TestHost.CaptureConsoleAsync(async () => ok = await Task.FromException(new InvalidOperationException("boom")).RetryAndSwallowException());
        Assert.False(ok);
        Assert.Equal("toast: boom", output.Trim());

        output = await TestHost.CaptureConsoleAsync(async () => ok = await Task.CompletedTask.RetryAndSwallowException());
        Assert.True(ok);
        Assert.Equal(42, await Task.FromResult(42).RetryAndSwallowException());
        // Successful tasks print nothing, so the captured output stays empty.
        Assert.Equal("", output);
    }

    [Fact]
    public async Task A_started_task_is_awaited_once_so_the_retry_policy_never_reruns_it()
    {
        var retries = 0;
        var failures = new List<Exception>();
        // Each retry increments the counter, so any retry would show up as a non-zero count.
        var policy = Policy.Handle<Exception>().WaitAndRetry(3, _ => TimeSpan.Zero, (_, _) => retries++);

        var ok = await Task.FromException(new IOException("disk")).SwallowException(policy, failures.Add);

        Assert.False(ok);
        // The task was already faulted when passed in, and awaiting it again cannot rerun its
        // work, so zero retries and exactly one reported failure are expected.
        Assert.Equal(0, retries);
        Assert.IsType<IOException>(Assert.Single(failures));
    }

    [Fact]
    public void Only_connectivity_failures_without_a_server_reply_are_transient()
    {
        // Request failures with no status code, socket errors found as an inner exception,
        // cancellations (timeouts) and WebException timeouts all count as transient.
        Assert.True(TaskHelper.IsTransientConnectivityException(new HttpRequestException("no route")));
        Assert.True(TaskHelper.IsTransientConnectivityException(new InvalidOperationException("wrapped", new SocketException())));
        Assert.True(TaskHelper.IsTransientConnectivityException(new TaskCanceledException()));
        Assert.True(TaskHelper.IsTransientConnectivityException(new WebException("timeout", WebExceptionStatus.Timeout)));
        // A reply with an HTTP status, even 500, or a WebException with ProtocolError means the
        // server answered, so it is not transient.
        Assert.False(TaskHelper.IsTransientConnectivityException(new HttpRequestException("server", null, HttpStatusCode.InternalServerError)));
        Assert.False(TaskHelper.IsTransientConnectivityException(new WebException("reply", WebExceptionStatus.ProtocolError)));
        Assert.False(TaskHelper.IsTransientConnectivityException(new InvalidOperationException("bug")));
    }
}

public class LocalizeHelperTests
{
    [Fact]
    public void A_dotted_key_is_read_as_a_path_in_the_file_of_the_current_ui_language()
    {
        // CurrentUICulture is saved and restored in finally so the Italian setting cannot leak
        // into later tests on the same flow.
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("Refresh", LocalizeHelper.Localize("actions.refresh"));
            Assert.Equal("Something failed", "messages.failed".Localize());
            CultureInfo.CurrentUICulture = new CultureInfo("it-IT");
            Assert.Equal("Qualcosa non va", LocalizeHelper.Localize("messages.failed"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void A_missing_key_yields_the_key_and_data_fills_the_placeholders()
    {
        // An unknown key and a path that runs past a string leaf ("actions.refresh" is text, so
        // ".more" has nothing to descend into) both return the key unchanged.
        Assert.Equal("messages.nothing", LocalizeHelper.Localize("messages.nothing"));
        Assert.Equal("actions.refresh.more", LocalizeHelper.Localize("actions.refresh.more"));
        // Placeholders are filled from the anonymous object's properties, by name.
        Assert.Equal("Hello Ann, you have 3 new issues", LocalizeHelper.Localize("messages.greeting", new { name = "Ann", count = 3 }));
    }
}
