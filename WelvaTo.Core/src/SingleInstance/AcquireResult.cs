namespace WelvaTo.Core.SingleInstance;

/// <summary>
/// Ergebnis des Versuchs, die Einzelinstanz-Sperre zu erhalten.
/// </summary>
public enum AcquireResult
{
    /// <summary>Mutex erhalten, diese Instanz ist die erste.</summary>
    Acquired,
    /// <summary>Mutex wird von einer anderen laufenden Instanz gehalten.</summary>
    AlreadyRunning,
    /// <summary>Mutex war von einer abgestürzten Instanz zurückgelassen und wurde übernommen.</summary>
    AcquiredFromAbandoned,
}
