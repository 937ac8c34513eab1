/*
 * Maps each supported storage provider to a fixed descriptor: its display name, availability,
 * mobility policy, and whether it can be configured and has server-side recovery. Each descriptor
 * also carries Polish text on advantages, limitations and recovery behaviour. Get builds
 * descriptors through a switch and throws for any value it does not list. All calls Get once for
 * the four providers when the type is initialized, in the order Dropbox, OneDrive, Google Drive,
 * Local.
 */
namespace BelviFen.Management;

/// <summary>
/// The two booleans are, in order, whether the provider can be configured and whether server-side
/// recovery is implemented for it. The three trailing strings are free text in Polish.
/// </summary>
public sealed record ProviderProductDescriptor(StorageProvider Provider, string DisplayName, ProviderProductStatus Status,
    ProviderMobilityPolicy MobilityPolicy, bool CanConfigure, bool ServerSideRecoveryImplemented,
    string Advantages, string Limitations, string RecoveryPolicy);

public static class ProviderProductCatalog
{
    /// <summary>
    /// Each call allocates a new record, so a descriptor from Get equals the matching entry in All
    /// by value but is not the same reference. Only Dropbox gets the portable exclusive lease
    /// policy. OneDrive and Google Drive are bound to the installation and are the only ones with
    /// server-side recovery set to true. Any enum value not listed, such as an integer cast to
    /// StorageProvider, throws ArgumentOutOfRangeException.
    /// </summary>
    public static ProviderProductDescriptor Get(StorageProvider provider) => provider switch
    {
        StorageProvider.Dropbox => new ProviderProductDescriptor(provider, "Dropbox", ProviderProductStatus.Available,
            ProviderMobilityPolicy.PortableExclusiveLease, true, false,
            "Pełna obsługa BelviFen: cache/WAL, integralność oraz atomowy lease z fencingiem. Ten sam zdalny dysk może być bezpiecznie używany kolejno na różnych komputerach.",
            "Jednocześnie może zapisywać tylko jedna instalacja. Drugi komputer musi poczekać na zwolnienie albo wygaśnięcie lease.",
            "Standardowo nie powstaje druga kopia danych. Po awarii inny komputer może przejąć ten sam dysk po wygaśnięciu lease i przejściu kontroli bezpieczeństwa."),
        StorageProvider.OneDrive => new ProviderProductDescriptor(provider, "Microsoft OneDrive", ProviderProductStatus.Available,
            ProviderMobilityPolicy.InstallationBoundRecoveryFork, true, true,
            "Działa z cache/WAL i integralnością. Recovery fork używa kopiowania folderu po stronie OneDrive, bez pobierania i ponownego wysyłania całego dysku przez komputer.",
            "OneDrive Personal nie potwierdził wymaganej atomowości lease w testach równoległych. Zwykły dysk będzie przypisany do instalacji, która go utworzyła.",
            "Na innym komputerze wymagane będzie odzyskanie do nowej struktury i nowego diskId. Operacja zużyje dodatkowe miejsce równe zaalokowanym danym; źródło pozostaje bez zmian. Kreator wykryje obcą instalację i zaproponuje zweryfikowany Recovery Fork."),
        StorageProvider.GoogleDrive => new ProviderProductDescriptor(provider, "Google Drive", ProviderProductStatus.Available,
            ProviderMobilityPolicy.InstallationBoundRecoveryFork, true, true,
            "OAuth, folder browser oraz storage używają bezpośrednio Google Drive API. Dysk jest przypisany do instalacji, co usuwa ryzyko równoległego montowania RW.",
            "Google Drive nie udostępnia potwierdzonego atomowego lease po logicznej nazwie. Kopia folderu wymaga wielu operacji files.copy, a nie jednego snapshotu.",
            "Na innym komputerze wymagane będzie odzyskanie do nowej struktury i nowego diskId. Operacja zużyje dodatkowe miejsce równe zaalokowanym danym. Po skopiowaniu BelviFen sprawdza niezmienność źródła i wykonuje pełną kontrolę integralności kopii przed jej aktywacją."),
        StorageProvider.Local => new ProviderProductDescriptor(provider, "Local / Test", ProviderProductStatus.Available,
            ProviderMobilityPolicy.LocalOnly, true, false,
            "Szybki magazyn lokalny przeznaczony do testów i diagnostyki bez konta chmurowego.",
            "Brak kopii w chmurze, przenoszenia między komputerami i zdalnego recovery.",
            "Odzyskanie wymaga dostępu do lokalnego katalogu chunków."),
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
    };

    /// <summary>
    /// Built once, on first use of the type. A provider added to the switch appears here only if it
    /// is also added to this list.
    /// </summary>
    public static IReadOnlyList<ProviderProductDescriptor> All { get; } = [
        Get(StorageProvider.Dropbox),
        Get(StorageProvider.OneDrive),
        Get(StorageProvider.GoogleDrive),
        Get(StorageProvider.Local)
    ];
}
