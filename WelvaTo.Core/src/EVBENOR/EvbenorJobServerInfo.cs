namespace WelvaTo.Core.EVBENOR;

/// <summary>Ein Server, auf den gerade ein Pull-/Sync-Leg schreibt, seit <paramref name="StartedUtc"/>.</summary>
public sealed record EvbenorJobServerInfo(string Server, DateTime StartedUtc)
{
    public long TimeOnServerSeconds => (long)(DateTime.UtcNow - StartedUtc).TotalSeconds;
}
