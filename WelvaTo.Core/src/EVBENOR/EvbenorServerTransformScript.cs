/*
 * Holds a PowerShell ForEach-Object fragment that turns each piped server into a flat record.
 */
namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Gemeinsames PowerShell-ForEach-Objekt für die Server-Abfrage.
/// </summary>
public static class EvbenorServerTransformScript
{
    /// <summary>
    /// Ip becomes a string array even for a single address, and an unset ManagementIp yields an
    /// empty string.
    /// </summary>
    public const string Pipeline =
        "ForEach-Object { [PSCustomObject]@{ ServerId=$_.ServerId; ServerName=$_.ServerName; " +
        "SiteName=$_.SiteName; Description=$_.Description; " +
        "Ip=[string[]](@($_.Ip) | ForEach-Object { $_.ToString() }); " +
        "ManagementIp=if($_.ManagementIp){$_.ManagementIp.ToString()}else{''} } }";
}
