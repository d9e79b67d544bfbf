/*
 * Formats values for log lines: a caller-tagged prefix, comma-joined lists, exception summaries
 * and type names. Null becomes the text "null", or an empty string for an exception.
 */
using System.Runtime.CompilerServices;

namespace Shared.Extensions;

/// <summary>Helpers that format values and names for log lines.</summary>
public static class LogExtensions
{
    /// <summary>
    /// The compiler fills caller with the calling member's name, so "Rpc".CreateCallerLog("done")
    /// called from Connect gives "[Rpc] Connect: done".
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
    {
        return $"[{debugName}] {caller}: {message}";
    }

    public static string ToArrayString<T>(this IEnumerable<T> values)
    {
        return values == null ? "null" : string.Join(", ", values);
    }

    public static string ToQuotedArrayString(this IEnumerable<string> values)
    {
        return values == null ? "null" : "[" + string.Join(", ", values.Select(value => $"'{value}'")) + "]";
    }

    public static string GetMessage(this Exception exception)
    {
        return exception == null ? "" : $"{exception.GetType().Name}: {exception.Message}";
    }

    public static string PrintClassName(this object value)
    {
        return value?.GetType().Name ?? "null";
    }
}
