namespace BelviFen.Management;

/// <summary>API metadata reported by the service.</summary>
public sealed record ManagementApiInfo(int ProtocolVersion, string ServiceVersion);

/// <summary>Licensing status metadata.</summary>
public sealed record LicenseStatusView(
    string State,
    string Kind,
    string PlanCode,
    int SeatCount,
    DateTimeOffset? LicensedUntil,
    DateTimeOffset? RefreshAfter,
    DateTimeOffset? OfflineUntil,
    DateTimeOffset? LastSuccessfulContact,
    Guid? ActivationId,
    bool MayStartProtectedOperation,
    string? Message);

/// <summary>Request to activate a license with a license key.</summary>
public sealed record ActivateLicenseRequest(string LicenseKey);
