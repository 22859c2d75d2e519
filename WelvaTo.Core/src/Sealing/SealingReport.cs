/*
 * Collects the step results of one seal or unseal run and derives counts and a failure text from
 * Steps on every access. Adding or removing steps therefore updates them without extra state, and
 * an empty Steps list gives zero counts and no summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvaTo.Core.Sealing;

public class SealingReport
{
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    public bool IsUnseal { get; set; }

    /// <summary>Ziel-Host des Sealing-Laufes (FQDN).</summary>
    public string TargetFqdn { get; set; } = "";
    public List<SealStepResult> Steps { get; set; } = new();

    public int TotalCount => Steps.Count;
    public int SuccessCount => Steps.Count(s => s.Success);
    public int FailureCount => Steps.Count(s => !s.Success);
    public bool HasErrors => Steps.Any(s => !s.Success);

    public List<SealStepResult> Failures => Steps.Where(s => !s.Success).ToList();

    /// <summary>Kompakter Fehler-Text; null, wenn kein Schritt fehlgeschlagen ist.</summary>
    public string? FailureSummary
    {
        get
        {
            if (!HasErrors) return null;
            // For example, failed steps A with error 'x' and B with error 'y' give 'Seal-Fehler
            // (2): A: x, B: y'.
            return $"Seal-Fehler ({FailureCount}): " +
                string.Join(", ", Failures.Select(f => $"{f.Name}: {f.Error}"));
        }
    }
}
