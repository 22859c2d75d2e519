namespace WelvaTo.Core.EVBENOR;

/// <summary>EVBENOR site (logical grouping of one or more stores).</summary>
public class EvbenorSite
{
    public Guid SiteId { get; set; }
    public string SiteName { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>High-level summary of a EVBENOR farm.</summary>
/// <param name="FarmGuid">Unique identifier of the farm.</param>
/// <param name="FarmName">Display name of the farm.</param>
/// <param name="ServerCount">Number of servers in the farm.</param>
public record EvbenorFarmInfo(string FarmGuid, string FarmName, int ServerCount);

/// <summary>EVBENOR store (shared disk-image repository, local path + UNC pair).</summary>
public class EvbenorStore
{
    public Guid StoreId { get; set; }
    public string StoreName { get; set; } = "";
    public string Path { get; set; } = "";
    public string UncPath { get; set; } = "";
    public string SiteName { get; set; } = "";
    /// <summary>
    /// Starts empty and never null, so callers can enumerate it without a check.
    /// </summary>
    public List<string> Servers { get; set; } = new();

    /// <summary>Preferred access path for this store: UNC if configured, otherwise the raw path.</summary>
    public string EffectivePath => string.IsNullOrEmpty(UncPath) ? Path : UncPath;

    /// <summary>True if the store path is a local drive-letter volume (e.g. D:\Store) rather than a share.</summary>
    public bool IsLocalVolume => !string.IsNullOrEmpty(Path)
        && !Path.StartsWith("\\\\")
        && Path.Length >= 2 && Path[1] == ':';

    /// <summary>
    /// Drive-letter paths map to LocalUnc; UNC paths, empty paths and anything else map to
    /// SharedUnc.
    /// </summary>
    public StoreAccessKind AccessKind => IsLocalVolume ? StoreAccessKind.LocalUnc : StoreAccessKind.SharedUnc;

    /// <summary>"D:\Store  (lokal, UNC: \\\\server\shares\store)" — surfaces both path forms in UI text.</summary>
    public string DisplayPath => IsLocalVolume ? $"{Path}  (lokal, UNC: {UncPath})" : Path;
}

/// <summary>EVBENOR streaming server, related to a store.</summary>
public class EvbenorServer
{
    public Guid ServerId { get; set; }
    public string ServerName { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Ips { get; set; } = new();

    /// <summary>FQDN, derived from ServerName + an optional DNS suffix when the name is not already qualified.</summary>
    public string Fqdn(string dnsSuffix)
        => ServerName.Contains('.') ? ServerName
         : !string.IsNullOrEmpty(dnsSuffix) ? ServerName + "." + dnsSuffix
         : ServerName;
    public bool IsOnline { get; set; }
    public int ActiveSessions { get; set; }
}

/// <summary>EVBENOR disk image (Disk Locator), with its store/server context.</summary>
public class EvbenorDisk
{
    public Guid DiskLocatorId { get; set; }
    public string DiskLocatorName { get; set; } = "";
    public string StoreName { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string Description { get; set; } = "";
    public string MenuText { get; set; } = "";
    public string ServerName { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a disk built without setting this flag counts as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int CurrentVersion { get; set; }
    public List<EvbenorDiskVersion> Versions { get; set; } = new();
}

/// <summary>A single version of a disk, with its access state and on-disk size.</summary>
public class EvbenorDiskVersion
{
    public int Version { get; set; }
    public DateTime CreateDate { get; set; }
    public int DeviceCount { get; set; }
    public int Access { get; set; }
    public long DiskFileSizeBytes { get; set; }
    public string Description { get; set; } = "";
    public string DiskFileName { get; set; } = "";

    /// <summary>
    /// Value 2 has no name here and shows as "Status 2", like any other unlisted value.
    /// </summary>
    public string AccessName => Access switch { 0 => "Production", 1 => "Maintenance", 3 => "Override", 4 => "Merging", _ => $"Status {Access}" };
    /// <summary>
    /// The KB branch uses integer division, so 1536 bytes shows as "1 KB" and anything under 1024
    /// bytes as "0 KB". The MB and GB branches use floating point, so 5,242,880 bytes shows as "5.0
    /// MB". Negative sizes fall into the KB branch.
    /// </summary>
    public string SizeFormatted => DiskFileSizeBytes switch
    {
        < 1024 * 1024L => $"{DiskFileSizeBytes / 1024L:F0} KB",
        < 1024 * 1024 * 1024L => $"{DiskFileSizeBytes / (1024.0 * 1024):F1} MB",
        _ => $"{DiskFileSizeBytes / (1024.0 * 1024 * 1024):F1} GB"
    };
}

/// <summary>EVBENOR target device with its MAC, collection, and streaming server.</summary>
public class EvbenorDevice
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string CollectionName { get; set; } = "";
    public string DiskLocatorName { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public int Type { get; set; }

    /// <summary>
    /// Only Type 1 is a master target; TypeName treats every value other than 1 and 2 as
    /// Production, including 0 and unknown values.
    /// </summary>
    public bool IsMasterTarget => Type == 1;
    public string TypeName => Type switch { 1 => "Master Target", 2 => "Test", _ => "Production" };

    public string Fqdn(string dnsSuffix)
        => DeviceName.Contains('.') ? DeviceName
         : !string.IsNullOrEmpty(dnsSuffix) ? DeviceName + "." + dnsSuffix
         : DeviceName;
    public bool IsActive { get; set; }
}

/// <summary>Result of a EVBENOR operation with optional error.</summary>
/// <param name="Success">Whether the operation succeeded.</param>
/// <param name="ErrorMessage">Optional error description.</param>
public record EvbenorResult(bool Success, string? ErrorMessage = null);
