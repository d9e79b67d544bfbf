/*
 * Keeps one process-wide log threshold and writes each message at or above it to standard error,
 * with a timestamp and a padded level name. A lock keeps lines from different threads whole.
 */
namespace Shared.Debug;

/// <summary>Log levels from the most to the least verbose; the names are the driver's "setloglevel" values.</summary>
public enum LogLevel
{
    Trace,
    Dump,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}

/// <summary>Process-wide leveled logger writing to standard error.</summary>
public static class Log
{
    private static readonly object _lock = new();
    /// <summary>
    /// Info is the starting threshold, so Trace, Dump and Debug lines are dropped until Level is
    /// lowered.
    /// </summary>
    private static LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel> OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            // Setting the same level again raises no event.
            if (_level == value) return;
            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    public static bool IsDebugEnabled => _level <= LogLevel.Debug;
    public static bool IsTraceEnabled => _level <= LogLevel.Trace;

    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        // The comparison uses enum order: at level Warn, an Info message (3) is below Warn (4) and
        // is dropped.
        if (level < _level) return;
        lock (_lock)
        {
            // The -5 width left-aligns the level name in five characters, so INFO gets one
            // trailing space and the message columns line up.
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} {message}");
        }
    }
}
