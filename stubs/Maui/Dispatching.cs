// Stand-in for MAUI's Microsoft.Maui.Dispatching (IDispatcher, IDispatcherTimer) on the console host's one UI thread:
// UiThread is the SynchronizationContext of that thread (WebView2 posts its events to it), running posted work in order.
using System.Collections.Concurrent;

namespace Microsoft.Maui.Dispatching;

public interface IDispatcher
{
    bool Dispatch(Action action);
    IDispatcherTimer CreateTimer();
}

public interface IDispatcherTimer
{
    TimeSpan Interval { get; set; }
    event EventHandler? Tick;
    void Start();
    void Stop();
}

public static class Dispatcher
{
    /// <summary>The dispatcher of the calling UI thread, or null on any other thread (as in MAUI).</summary>
    public static IDispatcher? GetForCurrentThread() => UiThread.OnThread;
}

/// <summary>The host's UI thread: a work queue with a SynchronizationContext and a dispatcher.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher
{
    [ThreadStatic] static UiThread? _onThread;
    readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();
    Thread? _thread;

    internal static UiThread? OnThread => _onThread;

    /// <summary>The UI thread of the app that runs now (MainThread dispatches here).</summary>
    public static UiThread? Running { get; private set; }

    /// <summary>Runs the loop on the calling thread until <see cref="Stop"/>; <paramref name="start"/> runs first on it.</summary>
    public void Run(Action start)
    {
        _thread = Thread.CurrentThread;
        _onThread = this;
        Running = this;
        SetSynchronizationContext(this);
        Post(_ => start(), null);
        foreach (var (cb, state) in _queue.GetConsumingEnumerable())
        {
            if (!IsRunning) break; // work queued behind Stop is dropped, as after a quit
            try { cb(state); }
            catch (Exception ex) { Console.Error.WriteLine("[UiThread] unhandled: " + ex); }
        }
        SetSynchronizationContext(null);
        _onThread = null;
        if (Running == this) Running = null;
    }

    public void Stop() => _queue.CompleteAdding();

    public bool IsRunning => !_queue.IsAddingCompleted;

    public override void Post(SendOrPostCallback d, object? state)
    {
        try { _queue.Add((d, state)); } catch (InvalidOperationException) { } // stopped: dropped, as after a window closes
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Thread.CurrentThread == _thread) { d(state); return; }
        InvokeAsync(() => { d(state); return true; }).GetAwaiter().GetResult();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs <paramref name="f"/> on the UI thread and hands back its result.</summary>
    public Task<T> InvokeAsync<T>(Func<T> f)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ => { try { tcs.SetResult(f()); } catch (Exception ex) { tcs.SetException(ex); } }, null);
        return tcs.Task;
    }

    public Task<T> InvokeAsync<T>(Func<Task<T>> f) => InvokeAsync<Task<T>>(f).Unwrap();

    public bool Dispatch(Action action) { Post(_ => action(), null); return IsRunning; }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (_timer == null) return;
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, Interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
