/*
 * Contract for storing, retrieving and deleting secret strings by a string id, each asynchronously
 * with optional cancellation.
 */
namespace BelviFen.Management;

public interface ICredentialVault
{
    Task StoreAsync(string id, string secret, CancellationToken cancellationToken = default);
    Task<string> RetrieveAsync(string id, CancellationToken cancellationToken = default);
    Task DeleteAsync(string id, CancellationToken cancellationToken = default);
}
