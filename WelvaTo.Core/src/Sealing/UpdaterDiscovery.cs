/*
 * Plain data for a scan result on TargetFqdn: a list of DiscoveredUpdater entries and a string
 * list NewSinceLastScan. ScannedAt defaults to the UTC time of construction. Each updater carries
 * its type, location, state, selection flag and risk.
 */
using System;
using System.Collections.Generic;

namespace WelvaTo.Core.Sealing;

public class UpdaterDiscoveryResult
{
    public DateTime ScannedAt { get; set; } = DateTime.UtcNow;
    public string TargetFqdn { get; set; } = "";
    public List<DiscoveredUpdater> Updaters { get; set; } = new();
    public List<string> NewSinceLastScan { get; set; } = new();
}

public class DiscoveredUpdater
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public UpdaterType Type { get; set; }
    public string Location { get; set; } = "";          // Service-Name, Task-Path, Folder
    public string? Publisher { get; set; }
    public string CurrentState { get; set; } = "";       // Running, Stopped, Enabled, Disabled
    public bool IsKnown { get; set; }
    public bool IsSelected { get; set; } = true;         // Vorbelegung: alle ausgewählt
    /// <summary>
    /// Risk stays Medium unless the code that builds the updater sets it.
    /// </summary>
    public RiskLevel Risk { get; set; } = RiskLevel.Medium;
}
