/*
 * Contract for loading and saving the full list of disk configurations as one collection.
 */
namespace BelviFen.Management;

public interface IDiskConfigurationStore
{
    Task<IReadOnlyList<DiskConfiguration>> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(IReadOnlyCollection<DiskConfiguration> disks, CancellationToken cancellationToken = default);
}
