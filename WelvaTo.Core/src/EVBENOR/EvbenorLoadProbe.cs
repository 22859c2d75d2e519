namespace WelvaTo.Core.EVBENOR;

/// <summary>Live-Auslastung des EVBENOR-Streaming-Dienstes — messbares Signal für den
/// Admin ("wer sättigt den Server gerade").
/// Die Counter liegen auf dem EVBENOR-Server (Performance-Counter "EVBENOR StreamProcess").</summary>
public static class EvbenorLoadProbe
{
    public const string StreamOpsMarker = "STREAMOPS:";
    /// <summary>
    /// The script takes three samples one second apart, sums read and write ops per sample, then
    /// averages and rounds. For example, sums of 100, 250 and 300 give 216.67, which rounds to 217.
    /// Any failure emits STREAMOPS:ERR.
    /// </summary>
    public const string StreamOpsScript =
        "try { $s = Get-Counter -Counter '\\Citrix EVBENOR StreamProcess\\EVBENOR Read Operations/s'," +
        "'\\Citrix EVBENOR StreamProcess\\EVBENOR Write Operations/s' -SampleInterval 1 -MaxSamples 3 " +
        "-ErrorAction Stop; $avg = ($s | ForEach-Object { ($_.CounterSamples | " +
        "Measure-Object -Property CookedValue -Sum).Sum } | Measure-Object -Average).Average; " +
        "Write-Output ('STREAMOPS:' + [math]::Round($avg)) } catch { Write-Output 'STREAMOPS:ERR' }";

    /// <summary>Extrahiert die Stream-IO/s aus der Probe-Ausgabe; -1 wenn nicht ermittelbar.</summary>
    public static int ParseStreamOps(string? stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return -1;
        // Only the first STREAMOPS line counts; any later ones are ignored.
        foreach (string raw in stdout.Split('\n'))
        {
            string l = raw.Trim();
            if (l.StartsWith(StreamOpsMarker, StringComparison.Ordinal))
            {
                // "ERR", decimals, trailing text and negative values all give -1, so -1 always
                // means unknown.
                var val = l.Substring(StreamOpsMarker.Length).Trim();
                // Nur vollständige, nicht-negative Ganzzahlen — keine Präfix-Parses.
                return int.TryParse(val, out int ops) && ops >= 0 ? ops : -1;
            }
        }
        return -1;
    }
}
