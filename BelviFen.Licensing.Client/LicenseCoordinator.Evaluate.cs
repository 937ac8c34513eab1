using System.Security.Cryptography;
using System.Text.Json;

namespace BelviFen.Licensing.Client;

public sealed partial class LicenseCoordinator
{
    /// <summary>
    /// Judges a stored certificate locally, without the network: Invalid when it does not verify for
    /// this installation; otherwise Licensed before RefreshAfter, OfflineGrace until OfflineUntil,
    /// and Expired once OfflineUntil or LicensedUntil has passed. A given message replaces the
    /// state's own.
    /// </summary>
    private LicenseStatus Evaluate(
        StoredLicenseState stored,
        Guid installationId,
        DateTimeOffset now,
        string? message = null)
    {
        LicenseCertificateClaims claims;
        try {
            claims = _verifier.Verify(stored.Certificate, installationId);
        } catch (Exception ex) when (ex is CryptographicException or JsonException) {
            return new LicenseStatus(
                LocalLicenseState.Invalid,
                "none",
                "unknown",
                0,
                LastSuccessfulContact: stored.LastSuccessfulContact,
                Message: "Lokalny certyfikat licencji jest nieprawidłowy: " + ex.Message);
        }
        var state = now >= claims.OfflineUntil || now >= claims.LicensedUntil
            ? LocalLicenseState.Expired
            : now < claims.RefreshAfter
                ? LocalLicenseState.Licensed
                : LocalLicenseState.OfflineGrace;
        return new LicenseStatus(
            state,
            claims.Kind,
            claims.PlanCode,
            claims.SeatCount,
            claims.LicensedUntil,
            claims.RefreshAfter,
            claims.OfflineUntil,
            stored.LastSuccessfulContact,
            claims.ActivationId,
            message ?? state switch {
                LocalLicenseState.Expired => "Licencja wygasła. Odśwież lub aktywuj licencję.",
                LocalLicenseState.OfflineGrace => "Licencja wymaga odświeżenia; do czasu kontaktu z API działa w trybie offline.",
                _ => null,
            });
    }
}
