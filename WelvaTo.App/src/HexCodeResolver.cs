using System.Text.RegularExpressions;

namespace WelvaTo.App;

/// <summary>
/// Wandelt einen von Windows gemeldeten WER-Reasoncode im cause-Text
/// ("...(CAUSE:0x800F023A).") in sprachsensitiven Klartext um.
/// </summary>
public static class HexCodeResolver
{
    // Match any "CAUSE:" code - known or not. The lookup in
    // L.Get("HexCode_0xXXXXXXXX") returns the mapped string when one exists
    // and the generic "(unknown code)" wrapper otherwise.
    private static readonly Regex _causeRx = new(
        @"CAUSE:(0x[0-9A-Fa-f]{8})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Gibt den Klartext zum WER-Code im causeText zurueck oder denselben Text
    /// unveraendert, wenn kein Code gefunden wird.</summary>
    public static string? Resolve(string? causeText)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(causeText)) return causeText;
        // Only the first CAUSE code in the text is resolved.
        var m = _causeRx.Match(causeText);
        if (!m.Success) return causeText;
        var hex = m.Groups[1].Value;
        // Localised lookup MUST run BEFORE string.Format because L.Get returns
        // the placeholder text ("HexCode_Unknown = (unknown WER code: {0})")
        // which then has {0} substituted by the hex value.
        var hexKey = "HexCode_" + hex;
        var localized = WelvaTo.App.L.Get(hexKey);
        // L.Get returns the KEY string for any unknown key - that's the
        // fallback signal. Substitute the hex value into the placeholder.
        if (localized == hexKey)
            localized = string.Format(WelvaTo.App.L.Get("HexCode_Unknown"), hex);
        return localized;
    }
}
