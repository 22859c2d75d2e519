using MelnoNia.Imager.Cli;
using MelnoNia.Imager.Diagnostics;
using Serilog;

namespace MelnoNia.Imager;

/// <summary>
/// Einstieg: <c>MelnoNia.Imager &lt;command&gt; [volume] [Optionen]</c>.
/// Exit-Codes: 0 = OK, 1 = gemeldeter Fehler / ungueltige Kommandozeile, 2 = Absturz.
/// </summary>
internal static class Program
{
    private const string Usage =
        "Usage: MelnoNia.Imager <preflight|inventory|layout|bitmap|snapshot|skeleton|blockcopy|fixboot|p2vhdx> [<volume>] " +
        "[--workspace <dir>] [--disk <n>] [--vhdx <path>] [--hold <seconds>] [--use-shadow] [--phase migrate] " +
        "[--log-file <path>] [--log-format plain|json] [--verbose]";

    /// <summary>
    /// A value option always consumes the next argument, even one starting with "--", so
    /// "--workspace --verbose" takes "--verbose" as the path.
    /// </summary>
    private static readonly HashSet<string> ValueOptions =
        new(StringComparer.OrdinalIgnoreCase) { "--workspace", "--disk", "--vhdx", "--hold", "--phase", "--log-file", "--log-format" };

    private static readonly HashSet<string> FlagOptions =
        new(StringComparer.OrdinalIgnoreCase) { "--use-shadow", "--verbose" };

    /// <summary>
    /// Only the first argument error is kept, via ??=. The logger is configured before any error is
    /// reported, so errors go through the chosen sink.
    /// </summary>
    internal static int Main(string[] args)
    {
        var positionals = new List<string>();
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        string? argError = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (ValueOptions.Contains(a))
            {
                // A repeated option keeps its last value.
                if (i + 1 < args.Length) options[a] = args[++i];
                else argError ??= $"Option {a} braucht einen Wert";
            }
            else if (FlagOptions.Contains(a)) options[a] = null;
            else if (a.StartsWith("--", StringComparison.Ordinal)) argError ??= $"Unbekannte Option {a}";
            else positionals.Add(a);
        }

        LogFormat format = LogFormat.Plain;
        if (options.TryGetValue("--log-format", out var fmt) && !Enum.TryParse(fmt, true, out format))
        {
            argError ??= $"Unbekanntes Log-Format '{fmt}'";
        }
        // The logger is set up even when argError is already set, because the error below is
        // reported through it. An empty string means no log file.
        LoggerSetup.Configure(format, options.GetValueOrDefault("--log-file") ?? "", options.ContainsKey("--verbose"));
        try
        {
            var log = Log.ForContext(typeof(Program));
            string command = positionals.Count > 0 ? positionals[0].ToLowerInvariant() : "";
            string workspace = options.GetValueOrDefault("--workspace") ?? Directory.GetCurrentDirectory();
            string? vhdx = options.GetValueOrDefault("--vhdx");
            bool useShadow = options.ContainsKey("--use-shadow");

            uint? disk = null;
            if (options.GetValueOrDefault("--disk") is { } d)
            {
                if (uint.TryParse(d, out uint n)) disk = n;
                else argError ??= $"--disk erwartet eine Disk-Nummer, bekam '{d}'";
            }
            int hold = 0;
            if (options.GetValueOrDefault("--hold") is { } h && !int.TryParse(h, out hold))
            {
                argError ??= $"--hold erwartet Sekunden, bekam '{h}'";
            }
            // bitmap takes the command plus one volume, and every other command takes only the
            // command. The extra argument reported is the last one.
            if (positionals.Count > (command == "bitmap" ? 2 : 1))
            {
                argError ??= $"Unerwartetes Argument '{positionals[^1]}'";
            }
            if (command == "bitmap" && positionals.Count < 2)
            {
                argError ??= "bitmap braucht ein Volume (z. B. C:)";
            }

            if (argError is null)
            {
                switch (command)
                {
                    case "preflight": return new PreFlightCommandHandler().Run(workspace);
                    case "inventory": return new InventoryCommandHandler().Run();
                    case "layout": return new LayoutCommandHandler().Run(disk);
                    case "bitmap": return new BitmapCommandHandler().Run(positionals[1], useShadow);
                    case "snapshot": return new SnapshotCommandHandler().Run(workspace, hold);
                    case "skeleton": return new SkeletonCommandHandler().Run(workspace, disk);
                    case "blockcopy": return new BlockCopyCommandHandler().Run(workspace, vhdx);
                    case "fixboot": return new FixBootCommandHandler().Run(workspace, vhdx);
                    case "p2vhdx": return new P2VhdxCommandHandler().Run(workspace);
                }
                // Each case returns, so this line runs only for an empty or unknown command.
                argError = command.Length == 0 ? "Kein Kommando angegeben" : $"Unbekanntes Kommando '{command}'";
            }

            log.Error("Ungueltige Kommandozeile [{Code}]: {Message}", ImagerErrorCodes.InvalidArguments, argError);
            log.Information("{Usage}", Usage);
            return 1;
        }
        finally
        {
            // This runs on every return, including those from command handlers, so buffered log
            // events are flushed.
            LoggerSetup.Shutdown();
        }
    }
}
