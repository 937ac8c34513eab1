/*
 * Immutable records hold an activation reply, the claims a license certificate carries, and a
 * local license status whose state decides whether protected work may begin, plus an exception
 * type.
 */
namespace BelviFen.Licensing.Client;

public sealed record ActivationResponse(System.Guid EntitlementId, System.Guid ActivationId, string Kind, string Status, string PlanCode, int SeatCount, System.DateTimeOffset LicensedUntil, System.DateTimeOffset RefreshAfter, System.DateTimeOffset OfflineUntil, string Certificate);
public sealed record LicenseCertificateClaims(int Version, string Issuer, System.Guid EntitlementId, System.Guid ActivationId, System.Guid InstallationId, string Kind, string Status, string PlanCode, int SeatCount, System.DateTimeOffset IssuedAt, System.DateTimeOffset RefreshAfter, System.DateTimeOffset LicensedUntil, System.DateTimeOffset OfflineUntil);
public sealed record LicenseStatus(LocalLicenseState State, string? Kind, string? PlanCode, int SeatCount, System.DateTimeOffset? LicensedUntil = null, System.DateTimeOffset? RefreshAfter = null, System.DateTimeOffset? OfflineUntil = null, System.DateTimeOffset? LastSuccessfulContact = null, System.Guid? ActivationId = null, string? Message = null)
{
    /// <summary>
    /// Both grace kinds count as usable, so work can start while offline or in release grace; any
    /// state not listed here yields false.
    /// </summary>
    public bool MayStartProtectedOperation => State is LocalLicenseState.Licensed or LocalLicenseState.OfflineGrace or LocalLicenseState.ReleaseGraceStart or LocalLicenseState.ReleaseGraceActive;
}

/// <summary>
/// Deriving from InvalidOperationException lets handlers for that base type catch it too.
/// </summary>
public sealed class LicenseRequiredException(string message) : System.InvalidOperationException(message);
