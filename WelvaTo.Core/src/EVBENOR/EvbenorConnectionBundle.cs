/*
 * Generates one PowerShell script whose stdout carries a status line and four marker-led JSON
 * sections, and reads that stdout back into a BundleResult. BuildScript and Parse share the status
 * and marker constants, so both must keep them identical. Parse walks the lines once with a single
 * index: first the status, then either the failure text or the section bodies.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Konsolidiertes PowerShell-Skript für den EVBENOR-Ladepfad: Sites, Server, Stores und
/// Disk-Locator werden in einem PowerShell-Start abgefragt und sektionsweise als JSON
/// ausgegeben. <see cref="Parse"/> liest Status und Sektionen wieder ein.
///
/// <para>Der Status steht in der ersten nicht-leeren Zeile: <c>OK</c>, <c>NOSNAPIN</c>
/// oder <c>CONNFAIL:</c> mit Fehlertext. Ein Fehler in einer Sektion wird auf
/// Standard-Error gemeldet und lässt die übrigen Sektionen unberührt. Die Disk-Locator-Abfrage
/// versucht zuerst <c>-Fields</c> und fällt ohne <c>-Fields</c> zurück.</para>
/// </summary>
public static class EvbenorConnectionBundle
{
    public const string StatusOk = "OK";
    public const string StatusNoSnapin = "NOSNAPIN";
    public const string ConnFailPrefix = "CONNFAIL:";
    public const string SectionSites = "MELNONIA-SECTION:SITES";
    public const string SectionServers = "MELNONIA-SECTION:SERVERS";
    public const string SectionStores = "MELNONIA-SECTION:STORES";
    public const string SectionDisks = "MELNONIA-SECTION:DISKS";
    public const string DiskFields = "DiskLocatorId,DiskLocatorName,StoreName,SiteName,Description,MenuText,ServerName,Enabled";

    /// <summary>
    /// snapinLoad goes in verbatim at the top, and serverPipeline goes in verbatim after
    /// 'Get-EvbenorServer |'. Failure paths print their status and exit 0, leaving Parse to read
    /// the outcome from stdout. The sites fetched by the connection probe are reused for SITES
    /// without a second query.
    /// </summary>
    public static string BuildScript(string snapinLoad, string serverPipeline)
    {
        return
            snapinLoad + "\n" +
            "if (-not (Get-PSSnapin -Name 'Citrix.EVBENOR.Snapin' -ErrorAction SilentlyContinue)) {\n" +
            "  Write-Output 'NOSNAPIN'; exit 0\n" +
            "}\n" +
            "try { $sites = Get-EvbenorSite -ErrorAction Stop }\n" +
            "catch { Write-Output ('CONNFAIL:' + $_.Exception.Message); exit 0 }\n" +
            "Write-Output 'OK'\n" +
            "Write-Output '" + SectionSites + "'\n" +
            Section("if ($sites) { $sites | ConvertTo-Json -Depth 3 -Compress }", "SITES") +
            "Write-Output '" + SectionServers + "'\n" +
            Section("$r = (Get-EvbenorServer | " + serverPipeline + "); if ($r) { $r | ConvertTo-Json -Depth 3 -Compress }", "SERVERS") +
            "Write-Output '" + SectionStores + "'\n" +
            Section("$r = (Get-EvbenorStore); if ($r) { $r | ConvertTo-Json -Depth 3 -Compress }", "STORES") +
            "Write-Output '" + SectionDisks + "'\n" +
            Section(
                "$r = $null; try { $r = (Get-EvbenorDiskLocator -Fields " + DiskFields + " -ErrorAction Stop) } catch { [Console]::Error.WriteLine('DISKS -Fields fallback: ' + $_.Exception.Message); $r = (Get-EvbenorDiskLocator) }; if ($r) { $r | ConvertTo-Json -Depth 3 -Compress }",
                "DISKS");
    }

    /// <summary>
    /// An exception in body is written to stderr with the section name, and the script continues.
    /// Since the marker is already printed, a section that printed nothing parses as an empty list.
    /// name sits inside a single-quoted string and must not contain a single quote.
    /// </summary>
    private static string Section(string body, string name)
    {
        return "try { " + body + " } catch { [Console]::Error.WriteLine('SECTION-ERR " + name + ": ' + $_.Exception.Message) }\n";
    }

    public static BundleResult Parse(string? stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return new BundleResult { Status = BundleStatus.Empty };
        // Every line is trimmed later, which also drops a trailing '\r' left by the split on '\n'.
        var lines = stdout.Split('\n');
        int i = 0;
        string status = "";
        for (; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            // i moves past the status line before the break, so the later loops start on the line
            // after it.
            if (t.Length > 0) { status = t; i++; break; }
        }
        if (status == StatusNoSnapin) return new BundleResult { Status = BundleStatus.NoSnapin };
        if (status.StartsWith(ConnFailPrefix, StringComparison.Ordinal))
        {
            var sb = new StringBuilder(status.Substring(ConnFailPrefix.Length));
            for (; i < lines.Length; i++)
            {
                var t = lines[i].Trim();
                if (t.Length > 0) sb.Append('\n').Append(t);
            }
            return new BundleResult { Status = BundleStatus.ConnFail, ConnFailDetail = sb.ToString() };
        }
        if (status != StatusOk) return new BundleResult { Status = BundleStatus.Empty };

        var bodies = new Dictionary<string, StringBuilder>(StringComparer.Ordinal)
        {
            [SectionSites] = new(), [SectionServers] = new(), [SectionStores] = new(), [SectionDisks] = new()
        };
        StringBuilder? cur = null;
        for (; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            // Lines before the first marker are ignored. A repeated marker appends to the same
            // builder, and the two joined JSON values then fail to parse, which empties that
            // section.
            if (bodies.TryGetValue(t, out var sb)) { cur = sb; continue; }
            if (cur != null && t.Length > 0) cur.Append(t);
        }

        return new BundleResult
        {
            Status = BundleStatus.Ok,
            Sites = ParseJsonListTolerant(bodies[SectionSites].ToString(), "bundle sites"),
            Servers = ParseJsonListTolerant(bodies[SectionServers].ToString(), "bundle servers"),
            Stores = ParseJsonListTolerant(bodies[SectionStores].ToString(), "bundle stores"),
            Disks = ParseJsonListTolerant(bodies[SectionDisks].ToString(), "bundle disks"),
        };
    }

    /// <summary>
    /// An array root gives one element per item, and any other root gives a one-element list, which
    /// covers a lone object printed by ConvertTo-Json. Elements are cloned because the JsonDocument
    /// is disposed on return. Invalid JSON logs at most 200 characters of raw and yields an empty
    /// list.
    /// </summary>
    internal static List<JsonElement> ParseJsonListTolerant(string? raw, string context)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new List<JsonElement>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().Select(e => e.Clone()).ToList()
                : new List<JsonElement> { root.Clone() };
        }
        catch (JsonException ex)
        {
            Serilog.Log.Warning("JSON parse error in {Context}: {Ex} - raw: {Raw}", context, ex.Message, raw[..Math.Min(200, raw.Length)]);
            return new List<JsonElement>();
        }
    }

    public enum BundleStatus { Ok, ConnFail, NoSnapin, Empty }

    /// <summary>
    /// When a result sets only Status, the defaults give an empty ConnFailDetail and four non-null
    /// empty lists; with nothing set, the status is Empty.
    /// </summary>
    public sealed class BundleResult
    {
        public BundleStatus Status { get; init; } = BundleStatus.Empty;
        public string ConnFailDetail { get; init; } = "";
        public List<JsonElement> Sites { get; init; } = new();
        public List<JsonElement> Servers { get; init; } = new();
        public List<JsonElement> Stores { get; init; } = new();
        public List<JsonElement> Disks { get; init; } = new();
    }
}
