using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace MelnoNia.Imager.Diagnostics;

/// <summary>
/// Initialisiert den globalen Serilog-Logger.
///
/// Zwei Aufgaben: (1) ERROR/WARN/INFO ueber Console ausgeben, fuer
/// Live-Feedback wenn der Operator zuschaut. (2) Ins -LogFile schreiben
/// (sofern angegeben), damit nach einer Migration auch dann ein vollstaendiges
/// Protokoll auffindbar ist wenn niemand zugesehen hat.
/// </summary>
public static class LoggerSetup
{
    /// <summary>
    /// Configures the process-wide Log.Logger, so it must run before any handler calls
    /// Log.ForContext. Loggers created before this call do not pick up the sinks.
    /// </summary>
    public static void Configure(LogFormat consoleFormat, string logFilePath, bool verbose)
    {
        // Debug events are written only with verbose. Otherwise Information is the lowest level
        // that reaches either sink.
        var minimumLevel = verbose ? LogEventLevel.Debug : LogEventLevel.Information;

        var config = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.WithProperty("Tool", "MelnoNia.Imager")
            .Enrich.WithProperty("Version", ThisAssembly.Version);

        if (consoleFormat == LogFormat.Json)
        {
            config = config.WriteTo.Console(new CompactJsonFormatter());
        }
        else
        {
            // Human-readable console line, e.g. "[14:03:07 INF] message", with any exception on
            // the lines after it.
            config = config.WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        }

        // With no log file path, output goes to the console only.
        if (!string.IsNullOrWhiteSpace(logFilePath))
        {
            // The file is always compact JSON, whatever the console format. A new file starts each
            // day or after 1 GiB, and at most 30 files are kept.
            config = config.WriteTo.File(
                formatter: new CompactJsonFormatter(),
                path: logFilePath,
                fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30);
        }

        Log.Logger = config.CreateLogger();
    }

    /// <summary>
    /// Flushes buffered events, including file writes. Calling it on exit keeps the last lines of a
    /// run in the log.
    /// </summary>
    public static void Shutdown() => Log.CloseAndFlush();
}
