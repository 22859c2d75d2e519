using System;

namespace WelvaTo.Licensing;

/// <summary>
/// The inner payload of a license key (the JSON object inside `evbenor2-xxx.payload.sig`).
/// Ver 2 added FarmGuid (Farm editions only). Ver 3 adds UpdatesUntil
/// (version-lifetime gate: maintenance window, independent of cert
/// expiry).
/// </summary>
public record LicensePayload(
    int            Ver,
    string         Lid,
    LicenseEdition Edition,
    DateTime?      Expiry,            // UTC date the cert expires
    string         Binding,
    DateTime?      Issued,
    DateTime?      UpdatesUntil = null, // maintenance window end; null when absent
    string?        FarmGuid = null    // Farm editions only: the farm this license is minted for; null for standalone
);
