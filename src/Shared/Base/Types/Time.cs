using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>A point in time as monotonic seconds since the process started.</summary>
public readonly struct Time
{
    /// <summary>
    /// Both are taken on the type's first use, so second 0 and _start name the same moment.
    /// </summary>
    private static readonly Stopwatch _sinceStart = Stopwatch.StartNew();
    private static readonly DateTimeOffset _start = DateTimeOffset.Now;

    public double Seconds { get; }

    public Time(double seconds)
    {
        Seconds = seconds;
    }

    public static Time GetTimeInSecondsSinceStart() => new(_sinceStart.Elapsed.TotalSeconds);

    /// <summary>
    /// Adds to the wall clock at start, so later clock changes do not shift it; for example,
    /// Seconds 90 gives start plus 90 s.
    /// </summary>
    public DateTimeOffset ToDateTimeOffset() => _start.AddSeconds(Seconds);

    /// <summary>
    /// 1.5 prints "1.5s", 2 prints "2s", and 1.23456 prints "1.235s".
    /// </summary>
    public override string ToString() => $"{Seconds:0.###}s";
}

/// <summary>A duration in seconds.</summary>
public readonly struct TimePassed
{
    public double Seconds { get; }

    public TimePassed(double seconds)
    {
        Seconds = seconds;
    }

    /// <summary>
    /// A double needs an explicit cast, while an int converts implicitly.
    /// </summary>
    public static explicit operator TimePassed(double seconds) => new(seconds);

    public static implicit operator TimePassed(int seconds) => new(seconds);
}
