using System.Text.RegularExpressions;

namespace WelvaTo.Core.Imaging;

/// <summary>
/// %MT%/%MT1%..%MTn%-Namensaufloesung (Server-Ident-Pfad-Mapping) als zentrale,
/// testbare Quelle.
/// </summary>
public static class MtTokenResolver
{
    /// <summary>
    /// Matches %MT% and %MTn% case-insensitively; each digit after MT is a separate position, so
    /// %MT12% means masters 1 and 2, not 12.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"%MT(\d*)%", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// %MT%-Tokenparsing — (HasToken, Positions[], AllMts). "" →
    /// kein Token; "%MT%" → AllMts; "%MT12%" → Positions [1,2]. Duplikate
    /// werden uebersprungen.
    /// </summary>
    public static (bool HasToken, int[] Positions, bool AllMts) ParseMtToken(string path)
    {
        // Only the first token in the path decides the positions; later tokens are ignored here
        // but still replaced by ResolveMtToken.
        var m = TokenRegex.Match(path ?? "");
        if (!m.Success) return (false, Array.Empty<int>(), false);
        var digits = m.Groups[1].Value;
        if (digits.Length == 0) return (true, Array.Empty<int>(), true);
        var positions = new List<int>();
        foreach (var c in digits)
        {
            var d = c - '0';
            // A repeated digit such as %MT113% yields [1,3]; position 0 is kept if written.
            if (!positions.Contains(d)) positions.Add(d);
        }
        return (true, positions.ToArray(), false);
    }

    /// <summary>
    /// Gilt ein %MT%/%MTn%-Token fuer die Position des gerade bedienten
    /// Masters (currentPos)?
    /// </summary>
    public static bool MtTokenApplies(int[] positions, bool allMts, int currentPos)
        => allMts || (positions is not null && Array.IndexOf(positions, currentPos) >= 0);

    /// <summary>
    /// Pfad-Aufloesung ersetzt jedes %MT%/%MTn% durch den NetBIOS-Servernamen.
    /// '$' wird im Ersatztext maskiert (Regex.Replace-Ersatzsemantik): ohne
    /// Maskierung wuerde ein '$' im Hostnamen als Gruppen-Referenz gelesen.
    /// </summary>
    public static string ResolveMtToken(string path, string netbiosName)
    {
        // Example: "HOST$" becomes "HOST$$", which Regex.Replace writes back as "HOST$".
        var escaped = (netbiosName ?? "").Replace("$", "$$");
        return TokenRegex.Replace(path ?? "", escaped);
    }
}
