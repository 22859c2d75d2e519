namespace MelnoNia.Agent;

/// <summary>
/// Snapshot of one golden image, serialized with System.Text.Json; nullable sizes and MtConfig stay
/// null when they could not be measured or were not collected.
/// </summary>
public class DiskInventory
{
    public DateTime CapturedAt { get; set; }
    public string VDiskName { get; set; } = "";
    public string HostName { get; set; } = "";
    public OSInfo OS { get; set; } = new();
    public CitrixInfo Citrix { get; set; } = new();
    public SecurityInfo Security { get; set; } = new();
    public List<HotfixInfo> Hotfixes { get; set; } = new();
    public List<SoftwareInfo> Software { get; set; } = new();
    public List<ServiceInfo> Services { get; set; } = new();

    /// <summary>
    /// Null when the store file size could not be determined, so callers must not treat it as zero
    /// bytes.
    /// </summary>
    public long? StoreFileSizeBytes { get; set; }

    /// <summary>Interner Speicherverbrauch (Drive C:) in Byte, null wenn nicht messbar.</summary>
    public long? InternalUsedBytes { get; set; }

    /// <summary>Volumen-Groesse (Drive C:) in Byte, null wenn nicht messbar.</summary>
    public long? InternalCapacityBytes { get; set; }

    /// <summary>MT-Konfiguration.</summary>
    public MtConfigInfo? MtConfig { get; set; }
}

/// <summary>MT-Konfigurationsbefunde.</summary>
public class MtConfigInfo
{
    /// <summary>Memory-Compression (MMAgent).</summary>
    public bool? MemoryCompression { get; set; }
    public string PagefilePath { get; set; } = "";
    public string SpoolDirectory { get; set; } = "";
    public string WemCachePath { get; set; } = "";
    public List<string> EventLogPaths { get; set; } = new();
    /// <summary>
    /// Null means unknown, which differs from false; Citrix.FSLogixInstalled is derived separately
    /// from FSLogixVersion.
    /// </summary>
    public bool? FsLogixInstalled { get; set; }
    /// <summary>FSLogix log directory.</summary>
    public string FsLogixLogDir { get; set; } = "";
    public List<string> DefenderExclusionPaths { get; set; } = new();
    /// <summary>
    /// False means the exclusion list could not be read, so an empty DefenderExclusionPaths does
    /// not prove there are no exclusions.
    /// </summary>
    public bool DefenderExclusionsReadable { get; set; }
    public List<string> StaticIpv4Addresses { get; set; } = new();
    /// <summary>
    /// Null when static IPv4 settings were not checked, false when they could not be read; only
    /// true makes StaticIpv4Addresses conclusive.
    /// </summary>
    public bool? StaticIpv4Readable { get; set; }
    public List<AutostartEntry> Autostarts { get; set; } = new();
    /// <summary>
    /// Scheduled tasks whose trigger fires at boot or at logon.
    /// </summary>
    public List<ScheduledTaskEntry> BootLogonTasks { get; set; } = new();
    /// <summary>Local user profiles from ProfileList.</summary>
    public List<ProfileEntry> Profiles { get; set; } = new();
    /// <summary>Number of profile GUIDs, -1 if not determined.</summary>
    public int ProfileGuidCount { get; set; } = -1;
    /// <summary>Candidate deploy folders.</summary>
    public List<FolderFinding> DeployFolders { get; set; } = new();
    /// <summary>Credential candidates.</summary>
    public List<string> CredentialFindings { get; set; } = new();
    /// <summary>Applied Group Policy Objects.</summary>
    public List<string> AppliedGpos { get; set; } = new();
}

/// <summary>
/// One scheduled task found in the image, named by its task path.
/// </summary>
public class ScheduledTaskEntry
{
    /// <summary>Task path.</summary>
    public string Name { get; set; } = "";
    /// <summary>Trigger description.</summary>
    public string Trigger { get; set; } = "";
}

/// <summary>
/// One ProfileList entry; a .bak entry alongside a normal one indicates two keys for the same SID.
/// </summary>
public class ProfileEntry
{
    public string Sid { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>Profile key ends in .bak (SID collision).</summary>
    public bool IsBak { get; set; }
}

/// <summary>
/// A folder measured on disk; when Truncated is true, SizeMb is a lower bound.
/// </summary>
public class FolderFinding
{
    public string Path { get; set; } = "";
    /// <summary>Size in MB.</summary>
    public long SizeMb { get; set; }
    /// <summary>True when the enumeration was cut off.</summary>
    public bool Truncated { get; set; }
}

/// <summary>Installierte Citrix-Bausteine.</summary>
public class CitrixInfo
{
    /// <summary>VDA-Version, null/leer, wenn kein VDA installiert.</summary>
    public string VDAVersion { get; set; } = "";
    /// <summary>
    /// Null or empty means FSLogix is not installed, which FSLogixInstalled checks.
    /// </summary>
    public string? FSLogixVersion { get; set; }
    /// <summary>EVBENOR-Agent-Version, null/leer, wenn nicht installiert.</summary>
    public string EVBENORAgentVersion { get; set; } = "";

    /// <summary>Workspace-App / Receiver-Version, null/leer wenn nicht installiert.</summary>
    public string WorkspaceAppVersion { get; set; } = "";

    /// <summary>WEM-Agent-Version (Citrix Workspace Environment Management), null/leer wenn nicht installiert.</summary>
    public string WEMAgentVersion { get; set; } = "";

    /// <summary>Ist ein VDA installiert?</summary>
    public bool HasVDA => !string.IsNullOrEmpty(VDAVersion);
    /// <summary>Ist der EVBENOR-Target-Agent installiert?</summary>
    public bool HasEVBENOR => !string.IsNullOrEmpty(EVBENORAgentVersion);
    /// <summary>
    /// Computed from FSLogixVersion and not stored separately.
    /// </summary>
    public bool FSLogixInstalled => !string.IsNullOrEmpty(FSLogixVersion);
}

/// <summary>Sicherheitssoftware im Image.</summary>
public class SecurityInfo
{
    /// <summary>
    /// Null when CrowdStrike was not examined; Installed carries the finding otherwise.
    /// </summary>
    public CrowdStrikeInfo? CrowdStrike { get; set; }

    /// <summary>Ist Windows Defender aktiviert? (unabhaengig von CrowdStrike)</summary>
    public bool DefenderEnabled { get; set; }
}

public class CrowdStrikeInfo
{
    public bool Installed { get; set; }
    public string Version { get; set; } = "";
}
