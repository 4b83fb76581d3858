/*
 * Stand-in for the Windows platform: the app's main thread. One thread runs every queued action in
 * turn under its own synchronization context, so awaits in the view models come back to it, as on
 * the WinUI dispatcher. It serves as MAUI's dispatcher provider, dispatcher and dispatcher timers.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace WindowsPlatform;

public sealed class UiThread : SynchronizationContext, IDispatcherProvider, IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    /// <summary>Runs the action on this thread and completes when it has run.</summary>
    public Task Run(Action action) => Get(() => { action(); return true; });

    /// <summary>Runs the asynchronous action on this thread and completes when it has finished.</summary>
    public Task Run(Func<Task> action) => Get(async () => { await action(); return true; });

    /// <summary>Gets a value on this thread.</summary>
    public Task<T> Get<T>(Func<T> value) => Get(() => Task.FromResult(value()));

    private Task<T> Get<T>(Func<Task<T>> action)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(async () =>
        {
            try
            {
                done.SetResult(await action());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    public IDispatcher? GetForCurrentThread() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    private sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
