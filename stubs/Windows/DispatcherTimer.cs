// Stand-in for WPF's DispatcherTimer, compiled by the tests only: Interval, Tick, Start and Stop
// on a plain timer, whose Tick runs on the thread pool instead of a dispatcher.
namespace System.Windows.Threading;

public sealed class DispatcherTimer
{
    private readonly System.Threading.Timer _timer;

    public DispatcherTimer()
    {
        _timer = new System.Threading.Timer(_ => Tick?.Invoke(this, EventArgs.Empty));
    }

    private TimeSpan _interval;
    private bool _enabled;

    /// <summary>As in WPF, a new interval on a running timer starts it over.</summary>
    public TimeSpan Interval
    {
        get => _interval;
        set { _interval = value; if (_enabled) Start(); }
    }

    public event EventHandler? Tick;

    public void Start()
    {
        _enabled = true;
        _timer.Change(_interval, _interval);
    }

    public void Stop()
    {
        _enabled = false;
        _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }
}
