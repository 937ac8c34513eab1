namespace BelviFen.Target;

/// <summary>Konfiguracja serwera iSCSI Target i jego pamięci jako całości.</summary>
public sealed class TargetOptions
{
    /// <summary>
    /// The default listens on loopback only.
    /// </summary>
    public string ListenAddress { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 3260;
    public string TargetName { get; init; } = "iqn.2026-10.com.belvifen:poc";
    public string DeviceSerial { get; init; } = "DRPOC0000000001";
    /// <summary>Ścieżka pliku testowego; używana, gdy Storage nie jest podany.</summary>
    public string BackingFile { get; init; } = "belvifen-test.img";
    /// <summary>Rozmiar logiczny dysku; używany, gdy Storage nie jest podany.</summary>
    public long DiskSize { get; init; } = 1L << 30;
    /// <summary>Opcjonalna konfiguracja dostawcy storage; zachowuje starą konfigurację File.</summary>
    public StorageOptions? Storage { get; init; }
}

/// <summary>Wybór backendu storage i jego parametrów.</summary>
public sealed class StorageOptions
{
    /// <summary>File albo Chunk.</summary>
    public string Type { get; init; } = "File";
    /// <summary>Plik File albo lokalny root/source Chunk.</summary>
    public string Path { get; init; } = "belvifen-test.img";
    /// <summary>
    /// 1L &lt;&lt; 30 = 1,073,741,824 bytes.
    /// </summary>
    public long LogicalSize { get; init; } = 1L << 30;
    /// <summary>
    /// 4 MiB = 4,194,304 bytes, which gives 256 chunks on the default 1 GiB disk.
    /// </summary>
    public int ChunkSize { get; init; } = 4 * 1024 * 1024;
    public int SectorSize { get; init; } = 512;
    /// <summary>Identyfikator dysku używany przez backendy zdalne i trwały cache.</summary>
    public Guid? DiskId { get; init; }
    /// <summary>Jawna konfiguracja ChunkStore; Path pozostaje awaryjnym aliasem Local.</summary>
    public ChunkStoreOptions? ChunkStore { get; init; }
}

/// <summary>Wybór magazynu chunków oraz parametry Dropbox.</summary>
public sealed class ChunkStoreOptions
{
    /// <summary>Local, Dropbox albo Cached.</summary>
    public string Type { get; init; } = "Local";
    /// <summary>
    /// Used only when ChunkStore is given with Type Local. Without a ChunkStore section,
    /// Storage.Path is used instead.
    /// </summary>
    public string Path { get; init; } = "belvifen-chunks";
    /// <summary>Bazowa ścieżka Dropbox. DiskId jest dopisywany jako podkatalog.</summary>
    public string RootPath { get; init; } = "/disks";
    /// <summary>Identyfikator poświadczenia w zaszyfrowanym magazynie; pusty oznacza odczyt z konfiguracji dostawców.</summary>
    public string? CredentialId { get; init; }
    /// <summary>
    /// Read only when CredentialId is empty.
    /// </summary>
    public string ProviderConfigurationPath { get; init; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BelviFen",
        "providers.json");
    /// <summary>
    /// The folder of this file is also passed to the vault.
    /// </summary>
    public string CredentialStorePath { get; init; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BelviFen",
        "Credentials",
        "credentials.json");
    public int MaxAttempts { get; init; } = 3;
    /// <summary>
    /// Must be positive for Dropbox. A value of 0 or less stops startup.
    /// </summary>
    public int RequestTimeoutSeconds { get; init; } = 100;
    /// <summary>Trwały cache lokalny dla zdalnych chunków.</summary>
    public CacheOptions? Cache { get; init; }
    /// <summary>Konfiguracja zdalna osłaniana przez cache.</summary>
    public ChunkStoreOptions? Remote { get; init; }
}
