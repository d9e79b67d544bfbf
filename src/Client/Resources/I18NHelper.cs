using System.Globalization;

namespace Shared.Client.Resources;

/// <summary>The texts the logic shows, by key, in the UI's language; English is the only one shipped.</summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["Warning.SignOutAfterIdle"] = "You have been signed out after being inactive."
    };

    public static CultureInfo Language { get; private set; } = CultureInfo.InvariantCulture;

    public static string Localize(string key) => English.GetValueOrDefault(key, key);

    public static void SetLanguageFromLocale(string locale)
    {
        Language = CultureInfo.GetCultureInfo(locale.Replace('_', '-'));
    }
}
