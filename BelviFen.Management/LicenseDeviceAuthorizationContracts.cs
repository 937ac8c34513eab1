/*
 * Records for device-code license authorization: begin returns codes, expiry and poll interval,
 * and a poll request carries DeviceCode back for Completed and a status.
 */
namespace BelviFen.Management;

public sealed record BeginLicenseDeviceAuthorizationView(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    DateTimeOffset ExpiresAt,
    int PollIntervalSeconds);

public sealed record PollLicenseDeviceAuthorizationRequest(string DeviceCode);

public sealed record PollLicenseDeviceAuthorizationView(
    bool Completed,
    LicenseStatusView Status);
