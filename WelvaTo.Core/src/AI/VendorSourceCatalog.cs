/*
 * Builds a list of vendor web domains for a disk inventory. It starts with fixed Citrix and
 * Microsoft domains, then adds the domains of each vendor matched among the software that
 * AIAnalysisService.SelectSecurityRelevantSoftware picks. Vendors pairs name fragments with
 * domains, and DomainsForPublisher looks up one product.
 */
using WelvaTo.Core.Compare;

namespace WelvaTo.Core.AI;

public static class VendorSourceCatalog
{
    private static readonly string[] BaseDomains =
    {
        "docs.citrix.com", "support.citrix.com",
        "learn.microsoft.com", "support.microsoft.com", "msrc.microsoft.com"
    };

    private static readonly (string[] Needles, string[] Domains)[] Vendors =
    {
        (new[] { "Citrix", "Cloud Software Group" }, new[] { "docs.citrix.com", "support.citrix.com" }),
        (new[] { "Microsoft", "FSLogix" }, new[] { "learn.microsoft.com", "support.microsoft.com", "msrc.microsoft.com" }),
        (new[] { "Adobe" }, new[] { "helpx.adobe.com" }),
        (new[] { "Igor Pavlov" }, new[] { "7-zip.org" }),
        (new[] { "Notepad++" }, new[] { "notepad-plus-plus.org" }),
        (new[] { "Google" }, new[] { "chromeenterprise.google", "support.google.com" }),
        (new[] { "Mozilla" }, new[] { "mozilla.org" }),
        (new[] { "Oracle" }, new[] { "oracle.com", "java.com" }),
        (new[] { "VideoLAN" }, new[] { "videolan.org" }),
        (new[] { "Foxit" }, new[] { "foxit.com" }),
        (new[] { "Zoom" }, new[] { "zoom.com", "support.zoom.com" }),
        (new[] { "win.rar", "RARLAB" }, new[] { "win-rar.com" }),
    };

    public static List<string> DomainsFor(DiskInventory inv)
    {
        // Base domains come first, and added domains keep the order they are found in; duplicates
        // are dropped regardless of case.
        var set = new List<string>(BaseDomains);
        foreach (var sw in AIAnalysisService.SelectSecurityRelevantSoftware(inv.Software))
            foreach (var d in DomainsForPublisher(sw.Publisher, sw.Name))
                if (!set.Contains(d, StringComparer.OrdinalIgnoreCase)) set.Add(d);
        return set;
    }

    public static IEnumerable<string> DomainsForPublisher(string publisher, string productName = "")
    {
        // Publisher and product name are joined, so a fragment in either counts; publisher "" with
        // product "Notepad++ 8.6" still matches.
        string hay = publisher + " " + productName;
        foreach (var (needles, domains) in Vendors)
            if (needles.Any(n => hay.Contains(n, StringComparison.OrdinalIgnoreCase))) return domains;
        return Array.Empty<string>();
    }
}
