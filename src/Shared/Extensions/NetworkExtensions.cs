using Shared.Debug;

namespace Shared.Extensions;

public static class NetworkExtensions
{
    /// <summary>True when one of the suffixes is the trusted one, ignoring case; no trusted suffix gives false.</summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string trustedSuffix, bool logWhatYouFind)
    {
        var found = suffixes.ToList();
        if (logWhatYouFind)
        {
            Log.Info($"DNS suffixes of this device: {found.ToQuotedArrayString()}");
        }
        return !string.IsNullOrEmpty(trustedSuffix) && found.Any(suffix => suffix.Equals(trustedSuffix, StringComparison.OrdinalIgnoreCase));
    }
}
