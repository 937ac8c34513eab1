/*
 * Immutable records describe storage provider state, a stored credential configuration, and
 * Dropbox setup requests by token or OAuth.
 */
namespace BelviFen.Management;

/// <summary>
/// Only the first four values are required; the rest default to developer-token authentication, an
/// available product, a portable exclusive lease and a configurable provider.
/// </summary>
public sealed record CloudProviderView(
    StorageProvider Provider,
    bool IsConfigured,
    string Status,
    string Account,
    string? CredentialId = null,
    ProviderAuthenticationKind AuthenticationKind = ProviderAuthenticationKind.DeveloperAccessToken,
    bool UseCustomApp = false,
    string? CustomAppKey = null,
    bool DeveloperTokenEnabled = false,
    string? DisplayName = null,
    ProviderProductStatus ProductStatus = ProviderProductStatus.Available,
    ProviderMobilityPolicy MobilityPolicy = ProviderMobilityPolicy.PortableExclusiveLease,
    bool CanConfigure = true,
    bool ServerSideRecoveryImplemented = false,
    string? Advantages = null,
    string? Limitations = null,
    string? RecoveryPolicy = null);

/// <summary>
/// Unlike the view, CredentialId here is required and non-null.
/// </summary>
public sealed record ProviderConfiguration(
    StorageProvider Provider,
    string CredentialId,
    string Account,
    DateTimeOffset UpdatedAt,
    ProviderAuthenticationKind AuthenticationKind = ProviderAuthenticationKind.DeveloperAccessToken,
    string? AccountId = null,
    bool UseCustomApp = false,
    string? CustomAppKey = null);

public sealed record ConfigureDropboxRequest(string Token);

/// <summary>
/// Omitting both arguments means no custom app and no app key.
/// </summary>
public sealed record BeginDropboxOAuthRequest(bool UseCustomApp = false, string? CustomAppKey = null);
