namespace BelviFen.Licensing.Client;

/// <summary>
/// Sent to clients by name (ToString), never stored. Only Licensed, OfflineGrace and the two
/// ReleaseGrace states let protected operations start.
/// </summary>
public enum LocalLicenseState
{
    NotActivated,
    Licensed,
    OfflineGrace,
    ReleaseGraceStart,
    ReleaseGraceActive,
    Expired,
    Invalid,
    Disabled
}
