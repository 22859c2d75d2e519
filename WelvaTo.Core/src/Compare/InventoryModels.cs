/*
 * Data shapes for one captured disk inventory, read from JSON by InventoryRepository and compared
 * by InventoryCompareEngine. Most string and list properties start with non-null defaults, so a
 * JSON document that omits a key still yields empty values, while a key given as explicit null
 * overrides the default. Nullable numbers and booleans keep "not captured" apart from a real
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WelvaTo.Core.Compare
{
    /// <summary>
    /// One snapshot of a disk; the engine matches Software and Services by Name and Hotfixes by
    /// HotFixID, all ignoring case.
    /// </summary>
    public class DiskInventory
    {
        public string VDiskName { get; set; } = "";
        public string HostName { get; set; } = "";
        public DateTime CapturedAt { get; set; }
        public OSInfo OS { get; set; } = new OSInfo();
        public CitrixInfo Citrix { get; set; } = new CitrixInfo();
        public SecurityInfo Security { get; set; } = new SecurityInfo();
        public List<HotfixInfo> Hotfixes { get; set; } = new List<HotfixInfo>();
        public List<SoftwareInfo> Software { get; set; } = new List<SoftwareInfo>();
        public List<ServiceInfo> Services { get; set; } = new List<ServiceInfo>();
        /// <summary>
        /// The three size fields stay null when the JSON lacks them; InventoryRepository.Load then
        /// tries to fill them from files next to the inventory.
        /// </summary>
        public long? StoreFileSizeBytes { get; set; }
        public long? InternalUsedBytes { get; set; }
        public long? InternalCapacityBytes { get; set; }
        /// <summary>
        /// Has no default, so it is null whenever the JSON omits it.
        /// </summary>
        public MtConfigInfo MtConfig { get; set; }
    }

    public class MtConfigInfo
    {
        public string PagefilePath { get; set; } = "";
        public string SpoolDirectory { get; set; } = "";
        /// <summary>
        /// This flag, FsLogixInstalled and StaticIpv4Readable stay null when not captured, which
        /// keeps them distinct from false.
        /// </summary>
        public bool? MemoryCompression { get; set; }
        public string WemCachePath { get; set; } = "";
        public List<string> EventLogPaths { get; set; } = new List<string>();
        public bool DefenderExclusionsReadable { get; set; }
        public List<string> DefenderExclusionPaths { get; set; } = new List<string>();
        public bool? FsLogixInstalled { get; set; }
        public string FsLogixLogDir { get; set; } = "";
        public bool? StaticIpv4Readable { get; set; }
        public List<string> StaticIpv4Addresses { get; set; } = new List<string>();
        public List<AutostartEntry> Autostarts { get; set; } = new List<AutostartEntry>();
        public List<ScheduledTaskEntry> BootLogonTasks { get; set; } = new List<ScheduledTaskEntry>();
        public List<ProfileEntry> Profiles { get; set; } = new List<ProfileEntry>();
        /// <summary>
        /// Defaults to -1 when the JSON omits it, a value no real count can take.
        /// </summary>
        public int ProfileGuidCount { get; set; } = -1;
        public List<FolderFinding> DeployFolders { get; set; } = new List<FolderFinding>();
        public List<string> CredentialFindings { get; set; } = new List<string>();
        public List<string> AppliedGpos { get; set; } = new List<string>();
    }

    public class AutostartEntry
    {
        public string Location { get; set; } = "";
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
    }

    public class ScheduledTaskEntry
    {
        public string Name { get; set; } = "";
        public string Trigger { get; set; } = "";
    }

    public class ProfileEntry
    {
        public string Sid { get; set; } = "";
        public string Path { get; set; } = "";
        public bool IsBak { get; set; }
    }

    public class FolderFinding
    {
        public string Path { get; set; } = "";
        public long SizeMb { get; set; }
        public bool Truncated { get; set; }
    }

    public class OSInfo
    {
        public string Caption { get; set; } = "";
        public string BuildNumber { get; set; } = "";
        public string Version { get; set; } = "";
        public string Architecture { get; set; } = "";
    }

    public class HotfixInfo
    {
        public string HotFixID { get; set; } = "";
        public string Description { get; set; } = "";
        public string InstalledOn { get; set; } = "";
    }

    public class SoftwareInfo
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Several entries with the same Name may carry different versions; the engine merges them
        /// into one string.
        /// </summary>
        public string Version { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string InstallDate { get; set; } = "";
        public string Source { get; set; } = "";
    }

    public class ServiceInfo
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// The engine compares Status and StartType with ordinal, case-sensitive equality.
        /// </summary>
        public string Status { get; set; } = "";
        public string StartType { get; set; } = "";
    }

    /// <summary>
    /// Unlike its neighbours, FSLogixVersion has no default and is null when absent; the engine
    /// turns null into an empty string before comparing.
    /// </summary>
    public class CitrixInfo
    {
        public string VDAVersion { get; set; } = "";
        public string EVBENORAgentVersion { get; set; } = "";
        public string WorkspaceAppVersion { get; set; } = "";
        public string FSLogixVersion { get; set; }
        public string WEMAgentVersion { get; set; } = "";
        /// <summary>
        /// These flags are computed from the version strings and are get-only, so System.Text.Json
        /// ignores them on deserialization and they always follow the version values.
        /// </summary>
        public bool HasVDA => !string.IsNullOrEmpty(VDAVersion);
        public bool HasEVBENOR => !string.IsNullOrEmpty(EVBENORAgentVersion);
        public bool FSLogixInstalled => !string.IsNullOrEmpty(FSLogixVersion);
    }

    public class SecurityInfo
    {
        /// <summary>
        /// Has no default, so it is null whenever the JSON omits it.
        /// </summary>
        public CrowdStrikeInfo CrowdStrike { get; set; }
        public bool DefenderEnabled { get; set; }
    }

    public class CrowdStrikeInfo
    {
        public bool Installed { get; set; }
        public string Version { get; set; } = "";
    }
}
