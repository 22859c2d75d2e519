namespace WelvaTo.Core.Storage;

/// <summary>Server state for UI display.</summary>
public record EvbenorServerUiState(
    string Fqdn,
    string ShortName,
    string Role,
    bool IsOnline,
    bool IsCritical,
    bool IsWorstCase);

/// <summary>Capacity data for one store.</summary>
public record EvbenorStoreCapacity(
    string StoreName,
    string StorePath,
    int VDiskCount,
    long TotalBytes);
