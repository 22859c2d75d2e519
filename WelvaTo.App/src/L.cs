/*
 * Looks up localized strings in the embedded Strings resources for one shared culture, which
 * starts as "en".
 */
using System.Globalization;
using System.Resources;

namespace WelvaTo.App;

public static class L
{
    private static readonly ResourceManager _rm =
        new("WelvaTo.App.Resources.Strings", typeof(L).Assembly);
    private static CultureInfo _culture = CultureInfo.GetCultureInfo("en");

    public static void SetCulture(CultureInfo culture) => _culture = culture;
    public static CultureInfo Culture => _culture;

    /// <summary>
    /// A missing entry returns the key itself, so callers can compare the result with the key.
    /// </summary>
    public static string Get(string key) => _rm.GetString(key, _culture) ?? key;
}
