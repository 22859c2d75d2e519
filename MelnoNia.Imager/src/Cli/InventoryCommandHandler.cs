using MelnoNia.Imager.Disk;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler fuer den Sub-Command <c>inventory</c>:
/// - IOCTL-Enum der physischen Disks
/// - Ausgabe im Log
/// </summary>
public sealed class InventoryCommandHandler
{
    /// <summary>
    /// Fuehrt die Inventar-Anfrage aus. Gibt Exit-Code zurueck.
    /// </summary>
    public int Run()
    {
        // Returns 0 on success, 1 if enumeration reports failure, and 2 on an exception.
        var log = Log.ForContext<InventoryCommandHandler>();

        try
        {
            var enumerator = new PhysicalDiskEnumerator();
            var result = enumerator.Enumerate();

            if (!result.IsSuccess)
            {
                log.Error("Inventar-Enumeration fehlgeschlagen [{Code}]: {Message}",
                    result.ErrorCode, result.ErrorMessage);
                return 1;
            }

            // Each formatted line is logged as its own event, so the console and the JSON file
            // show one entry per line.
            foreach (var line in DiskLayoutFormatter.FormatVerbose(result.Value!))
            {
                log.Information("{Line}", line);
            }
            return 0;
        }
        catch (Exception ex)
        {
            log.Fatal(ex, "Inventory Handler abgestuerzt");
            return 2;
        }
    }
}
