using System;
using System.IO;
using System.Text.Json;

namespace WelvaTo.Core.SingleInstance;

/// <summary>
/// Aktueller "ist der Service gerade am Imagen?"-Zustand, fuer UI-Prozesse
/// sichtbar (gemeinsamer Schreibort, nicht der per-User-%TEMP%-Ordner des Services).
/// </summary>
public sealed class ImagingActiveState
{
    /// <summary>true = ein Imaging laeuft gerade.</summary>
    public bool Active { get; init; }

    /// <summary>Anzahl der aktuell aktiven Jobs.</summary>
    public int JobCount { get; init; }
}

/// <summary>
/// Schreibt/loescht den aktuellen Imaging-Zustand in eine Datei unter
/// C:\ProgramData\MelnoNia, damit sowohl der Service als auch die UI-Prozesse
/// denselben Zustand lesen koennen.
/// </summary>
public static class ImagingStatePublisher
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MelnoNia", "imaging-active.json");

    /// <param name="active">true, wenn gerade mind. ein Image aktiv ist.</param>
    /// <param name="jobCount">Anzahl der gleichzeitig aktiven Jobs (bei active=false ohne Bedeutung).</param>
    public static void Publish(bool active, int jobCount)
    {
        try
        {
            // Inactive is shown by the absence of the file, which matches how Read treats a
            // missing file.
            if (!active)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            var dir = Path.GetDirectoryName(FilePath) ?? "";
            // ProgramData\MelnoNia may not exist yet on first use.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // JobCount is written only while active; Read returns a default state when the file
            // holds JSON null.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new ImagingActiveState { Active = true, JobCount = jobCount }));
        }
        catch
        {
        }
    }

    /// <summary>Loescht die Datei - z.B. beim Dienststart/-ende, falls ein Crash mittendrin den letzten Zustand ohne Active=false hinterlassen hat.</summary>
    public static void Reset() => Publish(false, 0);

    /// <summary>
    /// Liest den aktuellen Zustand. Keine Datei bzw. ein Fehler beim Lesen gilt als
    /// nicht aktiv (Active=false) - lieber einmal zu wenig warnen als faelschlich blocken,
    /// falls der Dienst laeuft, aber noch nie etwas geschrieben hat.
    /// </summary>
    public static ImagingActiveState Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return new ImagingActiveState { Active = false };
            // Deserializing the JSON literal null gives a default state, which is not active.
            return JsonSerializer.Deserialize<ImagingActiveState>(File.ReadAllText(FilePath)) ?? new ImagingActiveState();
        }
        catch
        {
            return new ImagingActiveState { Active = false };
        }
    }
}
