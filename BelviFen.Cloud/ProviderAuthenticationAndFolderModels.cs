/*
 * Immutable records describing a provider's sign-in state and a remote folder addressed by opaque
 * id.
 */
namespace BelviFen.Cloud;

public sealed record ProviderAuthenticationState(
    bool IsConnected,
    string? AccountId,
    string? AccountDisplayName,
    string? Error = null)
{
}

public sealed record ProviderFolder(
    string OpaqueId,
    string Name,
    string DisplayPath,
    string? ParentOpaqueId = null)
{
}
