/*
 * Runs the disk imaging wizard as a child process with a p2vhdx command line and returns its exit
 * code. While it runs, it reports time-based progress every 15 seconds. Both output streams are
 * drained concurrently throughout, and cancellation kills the process and rethrows.
 */
using System.Diagnostics;

namespace MelnoNia.Agent;

public static class ImagingRunner
{
    /// <summary>
    /// Baut die Argument-Zeile fuer exakt `p2vhdx "<diskName>" "<storePath>" /QuitWhenDone`.
    /// </summary>
    internal static string BuildArguments(string diskName, string storePath)
    {
        // Abschliessende Backslashes verdoppeln, damit sie das schliessende Anfuehrungszeichen nicht escapen.
        var trailing = new string('\\', storePath.Length - storePath.TrimEnd('\\').Length);
        // Example: store path D:\img\ becomes "D:\img\\" so the trailing backslash is not read as
        // escaping the closing quote.
        return $"p2vhdx \"{diskName}\" \"{storePath}{trailing}\" /QuitWhenDone";
    }

    public static async Task<int> RunAsync(
        string wizardPath, string diskName, string storePath,
        string usedFormatted, double estimatedMinutes, DateTime jobStartTime,
        CancellationToken ct, Action<int, string>? onProgress = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName               = wizardPath,
            Arguments              = BuildArguments(diskName, storePath),
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };

        using var proc    = new Process { StartInfo = psi };
        using var timer   = new PeriodicTimer(TimeSpan.FromSeconds(15));
        Task?     progressTask = null;

        Console.WriteLine($"[Agent] Wizard: {wizardPath}");
        Console.WriteLine($"[Agent] Wizard-Args: {psi.Arguments}");
        proc.Start();

        // stdout + stderr asynchron lesen, sonst blockt der Wizard bei Output.
        // stderr wird zusaetzlich in die Agent-Konsole gespiegelt.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        // Both reads start right after Start, so neither pipe can fill up and block the wizard.
        var stderrTask = proc.StandardError.ReadToEndAsync();

        // Fortschrittstimer: nach Laufzeit 20..95% interpolieren
        progressTask = Task.Run(async () =>
        {
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    // Elapsed time is measured from jobStartTime and mapped onto 20..95%: with a
                    // 40 min estimate and 20 min elapsed, (int)(37.5) + 20 gives 57; without an
                    // estimate a constant 50 is reported.
                    var elapsed = (DateTime.Now - jobStartTime).TotalMinutes;
                    var pct = estimatedMinutes > 0
                        ? Math.Clamp((int)(elapsed / estimatedMinutes * 75) + 20, 20, 95)
                        : 50;
                    onProgress?.Invoke(pct, $"Imaging laeuft {pct}% ({usedFormatted})");
                }
            }
            catch (OperationCanceledException) { }
        }, ct);

        try
        {
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancel-Zweig: Wizard killen
            try { proc.Kill(); } catch { }
            // Disposing the timer makes the pending tick return false, so the progress task
            // finishes before it is awaited.
            timer.Dispose();
            await progressTask.ConfigureAwait(false);
            throw;  // Caller faengt OperationCanceledException -> cancelled-State
        }

        timer.Dispose();
        await progressTask.ConfigureAwait(false);

        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderrWiz = await stderrTask.ConfigureAwait(false);

        Console.WriteLine($"[Agent] Wizard ExitCode: {proc.ExitCode}");
        // Wizard stderr is echoed to the agent console only when it holds non-whitespace text.
        if (!string.IsNullOrWhiteSpace(stderrWiz))
            Console.Error.WriteLine($"[Agent:Wizard-stderr] {stderrWiz.Trim()}");

        // The exit code is returned without interpretation; the caller decides what counts as
        // success.
        return proc.ExitCode;
    }
}
