/*
 * Builds one PowerShell script that imports a disk and then sets its write cache and locator
 * server, and parses the script's marker lines back into a Result. BuildScript escapes the four
 * names with EscapeSingleQuoted and places them inside single-quoted literals. The script prints
 * one marker per step, such as SITE:, IMPORT_OK, LOCATOR:, WC_OK/WC_ERR/WC_SKIP, LB_OK/LB_ERR and
 * MANIFEST_ERR. Parse reads those markers line by line. The two methods share no state, so the
 * marker strings written by BuildScript and matched by Parse must be kept in step.
 */
using System.Globalization;

namespace WelvaTo.Core.EVBENOR;

/// <summary>Sammelt Import-EvbenorDisk zusammen mit den Folge-Aktionen (Schreib-Cache,
/// LB-Server) in EINEN PowerShell-Aufruf. Fehlerklassen je Aktion bleiben als Marker getrennt.</summary>
public static class EvbenorImportBundle
{
    /// <summary>Fallback, falls PowerShell gar keinen Import-Fehler mit Text liefert.</summary>
    public const string GenericImportError = "Import-EvbenorDisk fehlgeschlagen";

    /// <summary>Doubles the straight and the typographic single quotes, which PowerShell all reads as quotes.</summary>
    public static string EscapeSingleQuoted(string s)
    {
        // Each quote character is written twice, so "O'Brien" becomes "O''Brien", and a
        // typographic ’ becomes ’’ in the same way.
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
        {
            sb.Append(c);
            // If a typographic quote were left single, PowerShell would end the literal at that
            // point and read the rest of the name as script code.
            if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// snapinLoad and manifestScript are inserted verbatim as script text; only the four names are
    /// escaped. Numbers are formatted with the invariant culture, so a writeCacheSize of 4096 is
    /// written as "-WriteCacheSize 4096".
    /// </summary>
    public static string BuildScript(string snapinLoad, string manifestScript,
        string diskName, string siteName, string storeName,
        bool useVhdxFlag, bool setWriteCache, int writeCacheSize, int writeCacheType,
        string locatorServerName)
    {
        // Every name escaped here lands between single quotes in the generated script.
        string escapedDisk = EscapeSingleQuoted(diskName);
        string escapedStore = EscapeSingleQuoted(storeName);
        string escapedSite = EscapeSingleQuoted(siteName);
        string escapedLocatorServer = EscapeSingleQuoted(locatorServerName);

        // A write-cache failure prints WC_ERR and exits with code 0, so the locator-server step
        // never runs. Parse then reports LbOk false and LbError null.
        string wcBlock = setWriteCache
            ? "try {\n  Set-EvbenorDisk -DiskLocatorId $locId -WriteCacheSize " +
              writeCacheSize.ToString(CultureInfo.InvariantCulture) +
              " -WriteCacheType " + writeCacheType.ToString(CultureInfo.InvariantCulture) +
              " -ErrorAction Stop | Out-Null\n  Write-Output 'WC_OK'\n} catch { Write-Output ('WC_ERR:' + $_.Exception.Message); exit 0 }\n"
            : "Write-Output 'WC_SKIP'\n";

        // Order matters: the manifest runs first and its failure only emits MANIFEST_ERR. An empty
        // site name falls back to the first site that Get-EvbenorSite returns. The outer catch turns
        // any unexpected failure into IMPORT_ERR with exit 1.
        return snapinLoad + "\n" +
            // Manifest-Import: best effort, vor Import-EvbenorDisk.
            "try {\n" + manifestScript + "\n} catch { Write-Output ('MANIFEST_ERR:' + $_.Exception.Message) }\n" +
            "try {\n" +
            "$site = '" + escapedSite + "'\nif ([string]::IsNullOrEmpty($site)) { $site = [string](@(Get-EvbenorSite -ErrorAction SilentlyContinue))[0].SiteName }\nWrite-Output ('SITE:' + $site)\n" +
            "$st = @(Get-EvbenorStore -StoreName '" + escapedStore + "' -ErrorAction SilentlyContinue)\n" +
            "if ($st.Count -eq 0) { Write-Output 'STORE_NOT_FOUND'; exit 1 }\n" +
            "$storeId = $st[0].StoreId\n" +
            "try {\n" +
            "  Import-EvbenorDisk -ServerName $env:COMPUTERNAME -DiskLocatorName '" + escapedDisk + "' " +
            "-SiteName $site -StoreId $storeId" + (useVhdxFlag ? " -VHDX" : "") +
            " -SubnetAffinity 0 -ErrorAction Stop | Out-Null\n" +
            "  Write-Output 'IMPORT_OK'\n" +
            "} catch { Write-Output ('IMPORT_ERR:' + $_.Exception.Message); exit 1 }\n" +
            "$loc = @(Get-EvbenorDiskLocator -DiskLocatorName '" + escapedDisk + "' -SiteName $site " +
            "-StoreName '" + escapedStore + "' -ErrorAction SilentlyContinue)\n" +
            "if ($loc.Count -eq 0) { Write-Output 'LOCATOR_EMPTY'; exit 0 }\n" +
            "$locId = $loc[0].DiskLocatorId\n" +
            "Write-Output ('LOCATOR:' + $locId)\n" +
            wcBlock +
            "try {\n" +
            "  $o = Get-EvbenorDiskLocator -DiskLocatorId $locId -Fields ServerName\n" +
            "  $o.ServerName = '" + escapedLocatorServer + "'\n" +
            "  Set-EvbenorDiskLocator $o -ErrorAction Stop | Out-Null\n" +
            "  Write-Output 'LB_OK'\n" +
            "} catch { Write-Output ('LB_ERR:' + $_.Exception.Message) }\n" +
            "} catch { Write-Output ('IMPORT_ERR:' + $_.Exception.Message); exit 1 }";
    }

    /// <summary>
    /// If the locator lookup prints LOCATOR_EMPTY, the script exits 0 before the write-cache and LB
    /// steps, so DiskLocatorId stays empty and those flags stay false.
    /// </summary>
    public sealed record Result(
        bool StoreNotFound,
        string? ImportError,        // null bei Erfolg
        string DiskLocatorId,       // leer wenn nicht vorhanden
        bool WriteCacheOk,
        string? WriteCacheError,    // null ohne Fehler ODER ohne Versuch
        bool WriteCacheSkipped,
        bool LbOk,
        string? LbError,
        string ResolvedSite,        // Site, auf der importiert wurde
        string? ManifestError);     // null ohne Fehler ODER ohne Versuch (best effort)

    /// <summary>Parst die markerbasierte Ausgabe.</summary>
    public static Result Parse(string output)
    {
        // Any flag whose marker never appears keeps its default here: false, an empty string or
        // null.
        bool storeNotFound = false;
        bool importOk = false;
        string? importError = null, wcError = null, lbError = null, manifestError = null;
        bool wcOk = false, wcSkipped = false, lbOk = false;
        string locatorId = "";
        string siteOut = "";

        // Null output is treated as empty. The text is split on line feeds after CRLF has been
        // normalised.
        foreach (string raw in (output ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string l = raw.Trim();
            if (l.Length == 0) continue;
            if (l == "STORE_NOT_FOUND") storeNotFound = true;
            else if (l == "IMPORT_OK") importOk = true;
            else if (l.StartsWith("IMPORT_ERR:", StringComparison.Ordinal))
            {
                // Only the first IMPORT_ERR text is kept. For the other error markers, the last
                // one seen wins. Substring(11) drops the "IMPORT_ERR:" prefix, so
                // "IMPORT_ERR:Access denied" yields "Access denied".
                if (importError == null) importError = l.Substring(11);
            }
            else if (l.StartsWith("LOCATOR:", StringComparison.Ordinal)) locatorId = l.Substring(8);
            else if (l == "LOCATOR_EMPTY") locatorId = "";
            else if (l == "WC_OK") wcOk = true;
            else if (l == "WC_SKIP") wcSkipped = true;
            else if (l.StartsWith("WC_ERR:", StringComparison.Ordinal)) wcError = l.Substring(7);
            else if (l == "LB_OK") lbOk = true;
            else if (l.StartsWith("LB_ERR:", StringComparison.Ordinal)) lbError = l.Substring(7);
            else if (l.StartsWith("SITE:", StringComparison.Ordinal)) siteOut = l.Substring(5);
            else if (l.StartsWith("MANIFEST_ERR:", StringComparison.Ordinal))
                manifestError = l.Substring(13);
        }
        // Empty output, or output that stops before any import marker, has no error text, so the
        // generic message is filled in.
        if (!storeNotFound && !importOk && importError == null) importError = GenericImportError;
        // IMPORT_OK takes priority: once it is seen, ImportError is null even if an IMPORT_ERR
        // line also appeared.
        return new Result(storeNotFound,
            importOk ? null : importError, locatorId, wcOk, wcError, wcSkipped, lbOk, lbError, siteOut, manifestError);
    }
}
