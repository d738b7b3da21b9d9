// Stands in for the platform's UI thread and dispatcher (MAUI's IDispatcherProvider/IDispatcher/
// IDispatcherTimer): one thread runs posted work in order, with a SynchronizationContext so awaits
// come back to it, and timers tick on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace HeadlessHost;

public sealed class UiThread : IDispatcherProvider, IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public bool Dispatch(Action action)
    {
        if (_queue.IsAddingCompleted) return false;
        try
        {
            _queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>Runs the function on the UI thread and hands back its result.</summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> function)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Dispatch(async () =>
            {
                try { done.SetResult(await function()); }
                catch (Exception ex) { done.SetException(ex); }
            }))
            done.SetCanceled();
        return done.Task;
    }

    public Task<T> InvokeAsync<T>(Func<T> function) => InvokeAsync(() => Task.FromResult(function()));

    public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    public void Stop() => _queue.CompleteAdding();

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception from posted work is only written to stderr, and the loop goes on
                // with the next item, whereas on a real UI thread it would reach the application's
                // unhandled-exception handling.
                Console.Error.WriteLine($"[ui] unhandled {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private sealed class UiContext(UiThread ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => ui.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!ui.IsDispatchRequired) d(state);
            else ui.InvokeAsync(() => d(state)).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            var interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ => ui.Dispatch(OnTick), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
