/*
 * Round-trips disk and provider configurations through the JSON stores in a temp folder. It checks
 * that a missing file loads as an empty list and that a fresh store instance reads back a record
 * equal to the one saved. It also checks that enums are written as numbers and that no ".tmp" file
 * is left beside the target after a save.
 */
using BelviFen.Management;

namespace BelviFen.Management.Tests;

public sealed class JsonStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task DiskAndProviderConfigurationsRoundTripWithEnumsAsNumbers()
    {
        var disks = new JsonDiskConfigurationStore(Path.Combine(_root, "disks.json"));
        // The file does not exist yet; loading it yields an empty list, not an error.
        Assert.Empty(await disks.LoadAsync());
        var disk = new DiskConfiguration
        {
            DiskId = Guid.NewGuid(), DisplayName = "Dysk testowy", Provider = StorageProvider.Dropbox,
            RemotePath = "/BelviFen/test", LogicalSize = 64L * 1024 * 1024, CachePath = Path.Combine(_root, "cache"),
            TargetIqn = "iqn.2024-01.test:disk", CredentialId = "dropbox-1",
        };
        await disks.SaveAsync([disk]);
        // A new store on the same path proves the data came from disk, not from the saving
        // instance.
        Assert.Equal(disk, Assert.Single(await new JsonDiskConfigurationStore(disks.Path).LoadAsync()));
        // StorageProvider.Dropbox is written as the number 1, in indented JSON (a space after the
        // colon).
        Assert.Contains("\"Provider\": 1", await System.IO.File.ReadAllTextAsync(disks.Path));

        var providers = new JsonProviderConfigurationStore(Path.Combine(_root, "providers.json"));
        var provider = new ProviderConfiguration(StorageProvider.OneDrive, "onedrive-1", "jan@example.test",
            DateTimeOffset.UtcNow, ProviderAuthenticationKind.OAuthPkce, "account-1");
        await providers.SaveAsync([provider]);
        Assert.Equal(provider, Assert.Single(await new JsonProviderConfigurationStore(providers.Path).LoadAsync()));
        // Saving goes through a ".tmp" file next to the target, and it is gone once the save
        // completes.
        Assert.False(System.IO.File.Exists(providers.Path + ".tmp"));
    }
}
