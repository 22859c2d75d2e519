/*
 * Searches Active Directory for computer objects whose name contains a term, returning host name,
 * FQDN and first OU for each. Search reads the forest root and default naming contexts from
 * RootDSE, then queries the Global Catalog and falls back to the domain LDAP path. RunSearch
 * builds an escaped substring filter and maps each hit through GetStr, BuildFqdn and ExtractOu. A
 * failure at any stage is logged and yields an empty list instead of an exception.
 */
using System.DirectoryServices;
using Serilog;

namespace WelvaTo.Core.AD;

public sealed record AdComputer(string HostName, string Fqdn, string Ou);

public static class AdComputerSearch
{
    private const int MaxResults = 50;

    public static IReadOnlyList<AdComputer> Search(string term)
    {
        if (string.IsNullOrWhiteSpace(term) || term.Length < 2)
            return Array.Empty<AdComputer>();

        // Only the part before the first dot is searched, so "pc01.corp.local" becomes "pc01"; a
        // term starting with a dot (dot == 0) is kept whole.
        var dot = term.IndexOf('.');
        var nameTerm = dot > 0 ? term[..dot] : term;
        if (nameTerm.Length < 2)
            return Array.Empty<AdComputer>();

        string rootDomainDn;
        string defaultNc;
        try
        {
            using var rootDse = new DirectoryEntry("LDAP://RootDSE");
            rootDomainDn = rootDse.Properties["rootDomainNamingContext"].Value?.ToString() ?? "";
            defaultNc = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? "";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AdComputerSearch: RootDSE query failed (term={Term})", term);
            return Array.Empty<AdComputer>();
        }

        if (!string.IsNullOrEmpty(rootDomainDn))
        {
            try
            {
                var gc = RunSearch($"GC://{rootDomainDn}", nameTerm);
                // An empty Global Catalog result also falls through to the domain search, not only
                // an exception.
                if (gc.Count > 0)
                    return gc;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AdComputerSearch: Global-Catalog search failed - fallback to domain (term={Term})", term);
            }
        }

        if (!string.IsNullOrEmpty(defaultNc))
        {
            try { return RunSearch($"LDAP://{defaultNc}", nameTerm); }
            catch (Exception ex)
            {
                Log.Warning(ex, "AdComputerSearch: domain search failed (term={Term})", term);
            }
        }

        return Array.Empty<AdComputer>();
    }

    private static IReadOnlyList<AdComputer> RunSearch(string rootPath, string nameTerm)
    {
        var results = new List<AdComputer>();
        using var root = new DirectoryEntry(rootPath);
        // The name filter wraps the term in wildcards, so it matches anywhere in the name;
        // SizeLimit caps hits at MaxResults (50), sorted by cn.
        using var searcher = new DirectorySearcher(root)
        {
            Filter = $"(&(objectClass=computer)(name=*{EscapeLdap(nameTerm)}*))",
            SizeLimit = MaxResults,
            Sort = new SortOption("cn", SortDirection.Ascending)
        };
        searcher.PropertiesToLoad.Add("cn");
        searcher.PropertiesToLoad.Add("dnsHostName");
        searcher.PropertiesToLoad.Add("distinguishedName");

        using var found = searcher.FindAll();
        foreach (SearchResult sr in found)
        {
            var cn = GetStr(sr, "cn");
            var dn = GetStr(sr, "distinguishedName");
            var fqdn = BuildFqdn(cn, GetStr(sr, "dnsHostName"), dn);
            // Entries with no cn, or whose FQDN cannot be built, are skipped.
            if (string.IsNullOrEmpty(cn) || string.IsNullOrEmpty(fqdn))
                continue;
            results.Add(new AdComputer(cn, fqdn, ExtractOu(dn)));
        }
        return results;
    }

    private static string BuildFqdn(string cn, string dnsHostName, string dn)
    {
        if (!string.IsNullOrEmpty(dnsHostName))
            return dnsHostName;
        if (string.IsNullOrEmpty(cn) || string.IsNullOrEmpty(dn))
            return "";
        // Example: cn "PC01" with dn "CN=PC01,OU=Clients,DC=corp,DC=local" yields
        // "PC01.corp.local"; a dn without DC= parts yields just "PC01".
        var parts = dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p[3..]);
        var domain = string.Join(".", parts);
        return !string.IsNullOrEmpty(domain) ? $"{cn}.{domain}" : cn;
    }

    private static string GetStr(SearchResult sr, string prop)
    {
        if (!sr.Properties.Contains(prop)) return "";
        // Only the first value of a multi-valued property is read.
        return sr.Properties[prop][0]?.ToString() ?? "";
    }

    /// <summary>
    /// Returns the first OU= component, which is the innermost OU; returns null when the dn has no
    /// OU, e.g. an object in CN=Computers.
    /// </summary>
    private static string? ExtractOu(string dn)
    {
        foreach (var part in dn.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
                return p[3..];
        }
        return null;
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for *, (, ) and NUL are not escaped
    /// again.
    /// </summary>
    private static string EscapeLdap(string term) =>
        term.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
}
