using System;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Reine Vorberechnungen zum EVBENOR-Disk-Locator (wartbar und testbar; nicht Framework-gebunden).
/// </summary>
public static class EvbenorDiskLocatorLogic
{
    /// <summary>
    /// Soll der Disk-Locator als load-balanciert angelegt werden?
    /// true wenn: "Auf alle EVBENOR-Server replizieren" ODER der Store als gemeinsame UNC-Freigabe geführt ist.
    /// </summary>
    public static bool ResolveLoadBalanced(bool syncToAllServers, bool storeIsSharedUnc)
        => syncToAllServers || storeIsSharedUnc;

    /// <summary>
    /// Bevorzugter Server des Disk-Locators.
    /// Nicht load-balanciert: der konfigurierte EVBENOR-Server wird zugeordnet.
    /// Load-balanciert: der Server bleibt leer.
    /// </summary>
    public static string ResolveServerName(bool loadBalanced, string? localServerName)
        => loadBalanced ? "" : (localServerName ?? "").Trim();
}
