namespace Shared.Base.Types;

/// <summary>
/// A retry or period timer driven by the caller's clock. Inactive: the next check has timed out at once
/// (unless a buffer was added, which delays it). Normal: timed out once the interval (plus buffers) has
/// passed since the last restart. ForceNeverTimeout: never times out.
/// Reset and AddTimeoutBuffer may be called from another thread than the checks.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
        ForceNeverTimeout
    }

    private readonly object _lock = new();
    private readonly int _seconds;
    private double _deadline;
    private double _pendingBuffer;
    private double? _holdUntil;
    private Behavior _behavior;

    public RetryTimer(int seconds, Behavior behavior = Behavior.Normal)
    {
        _seconds = seconds;
        _behavior = behavior;
        _deadline = seconds;
    }

    public Behavior TimeoutBehavior
    {
        get { lock (_lock) return _behavior; }
        set { lock (_lock) _behavior = value; }
    }

    public bool HasTimedOut(Time now)
    {
        lock (_lock)
        {
            switch (_behavior)
            {
                case Behavior.ForceNeverTimeout:
                    return false;
                case Behavior.Normal:
                    return now.Seconds >= _deadline;
                default:
                    if (_pendingBuffer > 0)
                    {
                        _holdUntil = now.Seconds + _pendingBuffer;
                        _pendingBuffer = 0;
                    }
                    if (_holdUntil is { } holdUntil && now.Seconds < holdUntil)
                    {
                        return false;
                    }
                    _holdUntil = null;
                    return true;
            }
        }
    }

    public void RestartTimer(Time now, Behavior behavior = Behavior.Normal)
    {
        lock (_lock)
        {
            _deadline = now.Seconds + NextIntervalSeconds();
            _pendingBuffer = 0;
            _holdUntil = null;
            _behavior = behavior;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _behavior = Behavior.Inactive;
            _pendingBuffer = 0;
            _holdUntil = null;
            ResetInterval();
        }
    }

    public void AddTimeoutBuffer(TimePassed seconds)
    {
        lock (_lock)
        {
            if (_behavior == Behavior.Normal)
            {
                _deadline += seconds.Seconds;
            }
            else
            {
                _pendingBuffer += seconds.Seconds;
            }
        }
    }

    protected virtual int NextIntervalSeconds() => _seconds;

    protected virtual void ResetInterval()
    {
    }
}

/// <summary>A retry timer whose interval doubles on each restart, from its minimum up to its maximum, until reset.</summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly int _minSeconds;
    private readonly int _maxSeconds;
    private int _nextSeconds;

    public RetryTimerIncreasing(int minSeconds, int maxSeconds, Behavior behavior = Behavior.Normal)
        : base(minSeconds, behavior)
    {
        _minSeconds = minSeconds;
        _maxSeconds = maxSeconds;
        _nextSeconds = minSeconds;
    }

    protected override int NextIntervalSeconds()
    {
        var seconds = _nextSeconds;
        _nextSeconds = Math.Min(_nextSeconds * 2, _maxSeconds);
        return seconds;
    }

    protected override void ResetInterval()
    {
        _nextSeconds = _minSeconds;
    }
}
