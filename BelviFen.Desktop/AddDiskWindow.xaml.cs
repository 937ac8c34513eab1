/*
 * A dialog for choosing a storage provider and folder, checking that folder over the management
 * pipe, and then creating a new disk, attaching an existing one or making a recovery copy. Loading
 * the window or changing the provider runs InitializeProviderAsync, which asks for the provider
 * list and may list the root folders. Double-click, Up and new-folder navigation change the chosen
 * folder and clear _inspection, so Finish stays off until Inspect runs again. For OneDrive and
 * Google Drive, _remotePath holds the path sent to the service while FolderPath shows a readable
 * path, and _cloudHistory keeps the two in step. On success CreatedDiskId is set and DialogResult
 * becomes true.
 */
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using BelviFen.Management;
using Microsoft.Win32;

namespace BelviFen.Desktop;

public partial class AddDiskWindow : DXWindow
{
    /// <summary>
    /// Pipe to the management side; every list, inspect, create and recovery request goes through
    /// it.
    /// </summary>
    private readonly ManagementPipeClient _client;
    /// <summary>
    /// Supplies the default drive letter, cache limit and cache path; the fallback is
    /// DesktopSettings.Default when none is passed.
    /// </summary>
    private readonly DesktopSettings _defaults;
    /// <summary>
    /// Result of the last InspectFolder call for the current folder, or null after any folder
    /// change; Finish refuses to run while it is null.
    /// </summary>
    private FolderInspection? _inspection;
    /// <summary>
    /// Filled by InitializeProviderAsync; the selected provider must match exactly one entry or
    /// Single throws.
    /// </summary>
    private BelviFen.Management.CloudProviderView[] _providers = Array.Empty<BelviFen.Management.CloudProviderView>();
    /// <summary>
    /// Path sent to OneDrive and Google Drive requests; empty means the root, since CurrentPath
    /// returns it as is.
    /// </summary>
    private string _remotePath = string.Empty;
    /// <summary>
    /// One entry per folder entered on OneDrive or Google Drive: the parent's remote path and the
    /// display text to restore when Up pops it.
    /// </summary>
    private readonly Stack<(string Parent, string DisplayPath)> _cloudHistory = new();
    public Guid? CreatedDiskId { get; private set; }

    internal AddDiskWindow(ManagementPipeClient client, DesktopSettings? defaults = null)
    {
        // Localization.Apply runs after InitializeComponent so the XAML controls exist when their
        // text is set.
        _client = client; _defaults = defaults ?? DesktopSettings.Default; InitializeComponent(); Localization.Apply(this);
        ProviderBox.ItemsSource = BelviFen.Management.ProviderProductCatalog.All.Select(static item => new ProviderChoice(item.Provider, item.DisplayName)).ToArray();
        ProviderBox.DisplayMember = nameof(ProviderChoice.DisplayName);
        ProviderBox.SelectedIndex = 0;
        // Codes 68 through 90 cast to char give "D:" through "Z:", which is 23 letters.
        DriveLetter.ItemsSource = Enumerable.Range(68, 23).Select(value => $"{(char)value}:").ToArray();
        DriveLetter.SelectedItem = $"{_defaults.DefaultDriveLetter}:";
        // Bytes are shown as GB, so a limit of 10737418240 bytes shows as 10.
        CacheSize.Value = _defaults.CacheLimitBytes / 1024m / 1024m / 1024m;
        // Initialization waits for Loaded, and GuardAsync turns a failed request into an error
        // message.
        Loaded += async (_, _) => await GuardAsync(InitializeProviderAsync);
    }

    private async Task InitializeProviderAsync()
    {
        _providers = await _client.SendAsync<object, BelviFen.Management.CloudProviderView[]>("ListProviders", new { });
        var info = _providers.Single(item => item.Provider == Provider);
        // Three cases: a configurable and configured provider shows a check mark, status and
        // account; an unconfigured Dropbox points to the provider page, and other unconfigured
        // providers show their status; a provider that cannot be configured is marked as unusable
        // for new disks.
        ProviderStatus.Text = info.CanConfigure ? info.IsConfigured ? "✓ " + info.Status + "  " + info.Account : Provider == BelviFen.Management.StorageProvider.Dropbox ? Localization.T("Dropbox nie jest skonfigurowany. Użyj zakładki Dostawcy chmury.", "Dropbox is not configured. Use the Cloud providers page.") : info.Status : info.Status + ". " + Localization.T("Tej opcji nie można jeszcze wybrać do utworzenia dysku.", "This option cannot currently be used to create a disk.");
        var policy = Localization.ProviderPolicy(info.Provider);
        ProviderAdvantages.Text = Localization.T("Zalety", "Advantages") + ": " + policy.Advantages;
        ProviderLimitations.Text = Localization.T("Ograniczenia", "Limitations") + ": " + policy.Limitations;
        ProviderRecovery.Text = Localization.T("Przenoszenie i recovery", "Transfer and recovery") + ": " + policy.Recovery;
        // Finish is always turned off here because any earlier inspection no longer applies.
        InspectButton.IsEnabled = info.CanConfigure; FinishButton.IsEnabled = false;
        // The folder list is loaded only for the three cloud providers, and only when they are
        // configured and usable.
        if ((Provider is BelviFen.Management.StorageProvider.Dropbox or BelviFen.Management.StorageProvider.OneDrive or BelviFen.Management.StorageProvider.GoogleDrive) && info.IsConfigured && info.CanConfigure) await LoadFoldersAsync();
    }

    private async void Provider_Changed(object sender, RoutedEventArgs e)
    {
        // Before the window loads, the Loaded handler does initialization, so selection changes
        // then are ignored.
        if (!IsLoaded) return;
        var cloud = Provider is BelviFen.Management.StorageProvider.Dropbox or BelviFen.Management.StorageProvider.OneDrive or BelviFen.Management.StorageProvider.GoogleDrive;
        var local = Provider == BelviFen.Management.StorageProvider.Local;
        DropboxBrowser.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        BrowseLocalButton.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
        // OneDrive and Google Drive paths cannot be typed, because their remote path comes only
        // from browsing.
        FolderPath.IsEnabled = local || Provider == BelviFen.Management.StorageProvider.Dropbox;
        _remotePath = Provider == BelviFen.Management.StorageProvider.Dropbox ? "/" : string.Empty;
        FolderPath.Text = Provider == BelviFen.Management.StorageProvider.Dropbox ? "/" : Provider == BelviFen.Management.StorageProvider.OneDrive ? "OneDrive /" : Provider == BelviFen.Management.StorageProvider.GoogleDrive ? "Google Drive /" : string.Empty;
        // The old history and inspection belong to the previous provider, so both are cleared
        // before the new one loads.
        _cloudHistory.Clear(); _inspection = null; FinishButton.IsEnabled = false;
        await GuardAsync(InitializeProviderAsync);
    }

    private async Task LoadFoldersAsync()
    {
        // OneDrive and Google Drive get their own commands; any other provider falls back to the
        // Dropbox listing.
        FoldersList.ItemsSource = await _client.SendAsync<object, BelviFen.Management.DropboxFolderView[]>(Provider == BelviFen.Management.StorageProvider.OneDrive ? "ListOneDriveFolders" : Provider == BelviFen.Management.StorageProvider.GoogleDrive ? "ListGoogleDriveFolders" : "ListDropboxFolders", new { path = CurrentPath() });
    }

    private async void Folder_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (FoldersList.SelectedItem is not BelviFen.Management.DropboxFolderView folder) return;
        if (IsOpaqueCloudProvider)
        {
            // The pushed parent is the folder being left; _remotePath is used when the listing
            // gave no ParentPath.
            _cloudHistory.Push((folder.ParentPath ?? _remotePath, FolderPath.Text));
            // Display text is built by joining names, so "OneDrive /" plus "Docs" gives
            // "OneDrive/Docs".
            _remotePath = folder.Path; FolderPath.Text = FolderPath.Text.TrimEnd('/') + "/" + folder.Name;
        }
        else FolderPath.Text = folder.Path;
        _inspection = null; FinishButton.IsEnabled = false;
        await GuardAsync(LoadFoldersAsync);
    }

    // Up, a new folder, browsing and typing all change the chosen folder, so each drops the
    // inspection and Finish waits for the new folder to be inspected.
    private void FolderPath_Changed(object sender, RoutedEventArgs e) { _inspection = null; FinishButton.IsEnabled = false; }

    /// <summary>
    /// OneDrive and Google Drive go back by popping the history, and at the root the pop fails and
    /// nothing changes. Dropbox and local paths cut text after the last '/': "/a/b/" gives "/a",
    /// and "/a" gives "/".
    /// </summary>
    private async void Up_Click(object sender, RoutedEventArgs e)
    {
        if (IsOpaqueCloudProvider)
        {
            if (_cloudHistory.TryPop(out var value)) { _remotePath = value.Parent; FolderPath.Text = value.DisplayPath; }
        }
        else { var path = FolderPath.Text.TrimEnd('/'); var parent = path.LastIndexOf('/'); FolderPath.Text = parent <= 0 ? "/" : path[..parent]; }
        await GuardAsync(LoadFoldersAsync);
    }
    private async void CreateFolder_Click(object sender, RoutedEventArgs e) => await GuardAsync(async () =>
    {
        // The new folder is made inside the current folder, and the dialog then moves into it the
        // same way a double-click does.
        var created = await _client.SendAsync<object, BelviFen.Management.DropboxFolderView>(Provider == BelviFen.Management.StorageProvider.OneDrive ? "CreateOneDriveFolder" : Provider == BelviFen.Management.StorageProvider.GoogleDrive ? "CreateGoogleDriveFolder" : "CreateDropboxFolder", new { parentPath = CurrentPath(), name = NewFolderName.Text });
        if (IsOpaqueCloudProvider)
        {
            _cloudHistory.Push((created.ParentPath ?? _remotePath, FolderPath.Text));
            _remotePath = created.Path; FolderPath.Text = FolderPath.Text.TrimEnd('/') + "/" + created.Name;
        }
        else FolderPath.Text = created.Path;
        // The name box is cleared and the list reloaded so the new folder appears.
        NewFolderName.Clear(); await LoadFoldersAsync();
    });

    private void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Localization.T("Wybierz pusty folder lub istniejący storage BelviFen", "Select an empty folder or existing BelviFen storage") };
        // Only a confirmed dialog changes the path; cancelling leaves the old text.
        if (dialog.ShowDialog() == true) FolderPath.Text = dialog.FolderName;
    }

    private async void Inspect_Click(object sender, RoutedEventArgs e) => await GuardAsync(async () =>
    {
        _inspection = await _client.SendAsync<object, FolderInspection>("InspectFolder", new { provider = Provider, path = CurrentPath() });
        // Empty allows a new disk; ExistingDisk allows attach or recovery; any other kind keeps
        // Finish off.
        switch (_inspection.Kind)
        {
            case FolderInspectionKind.Empty:
                InspectionStatus.Text = Localization.T("Pusty folder. Można utworzyć nowy dysk BelviFen.", "The folder is empty. A new BelviFen disk can be created.");
                LogicalSize.IsEnabled = true; FinishButton.Content = Localization.T("Utwórz dysk", "Create disk"); FinishButton.IsEnabled = true; break;
            case FolderInspectionKind.ExistingDisk:
                // The manifest fixes the size of an existing disk, so the box shows it in GB and
                // is locked.
                var manifest = _inspection.Manifest!; LogicalSize.Value = manifest.LogicalSize / 1024m / 1024m / 1024m; LogicalSize.IsEnabled = false;
                InspectionStatus.Text = $"{Localization.T("Znaleziono istniejący dysk BelviFen", "Existing BelviFen disk found")}\nDisk ID: {manifest.DiskId}\n{Localization.T("Rozmiar", "Size")}: {MainWindow.Size(manifest.LogicalSize)}\nChunk: {MainWindow.Size(manifest.ChunkSize)}\n{Localization.T("Sektor", "Sector")}: {manifest.SectorSize}\nFormat: {manifest.FormatVersion}" +
                    (_inspection.RequiresRecoveryFork ? Localization.T("\n\nDysk należy do innej instalacji. Bezpośrednie montowanie jest zablokowane. BelviFen może utworzyć niezależną, zweryfikowaną kopię dla tego komputera. Oryginał pozostanie bez zmian.", "\n\nThe disk belongs to another installation. Direct connection is blocked. BelviFen can create an independent, verified copy for this computer. The source remains unchanged.") : string.Empty);
                // A disk tied to another installation can only be recovered as a copy, so the
                // button text shows which action Finish will take.
                FinishButton.Content = _inspection.RequiresRecoveryFork ? Localization.T("Odzyskaj na tym komputerze", "Recover on this computer") : Localization.T("Podłącz istniejący dysk", "Connect existing disk"); FinishButton.IsEnabled = true; break;
            default:
                InspectionStatus.Text = Localization.T("Folder zawiera dane, ale nie jest prawidłowym storage BelviFen. Folder nie zostanie zmodyfikowany.\n", "The folder contains data but is not valid BelviFen storage. The folder will not be modified.\n") + Localization.Translate(_inspection.Message);
                FinishButton.IsEnabled = false; break;
        }
    });

    private async void Finish_Click(object sender, RoutedEventArgs e) => await GuardAsync(async () =>
    {
        if (_inspection is null) throw new InvalidOperationException(Localization.T("Najpierw sprawdź wybrany folder.", "Check the selected folder first."));
        // The GB value is scaled before the cast, so a fraction is kept: 1.5 GB becomes
        // 1610612736 bytes. checked makes an oversized product throw, and GuardAsync shows that
        // throw as an error.
        var cache = checked((long)(Convert.ToDouble(CacheSize.Value) * 1024L * 1024L * 1024L));
        // The first character of the item, such as 'E' from "E:", is the letter sent to the
        // service.
        var letter = DriveLetter.SelectedItem!.ToString()![0];
        // A recovery-fork disk takes a separate path and never reaches CreateDisk or AttachDisk.
        if (_inspection.RequiresRecoveryFork) { await RecoverCloudDiskAsync(cache, letter); return; }
        DiskConfiguration config;
        if (_inspection.Kind == FolderInspectionKind.Empty)
        {
            // Unlike the cache, the whole-GB part is taken, then scaled, so the size stays a whole
            // number of sectors; 100 gives 107374182400 bytes.
            var size = checked((long)Convert.ToDouble(LogicalSize.Value) * 1024L * 1024L * 1024L);
            // The size in bytes is sent only for an empty folder.
            config = await _client.SendAsync<CreateDiskRequest, DiskConfiguration>("CreateDisk", new CreateDiskRequest(DiskName.Text, Provider, CurrentPath(), size, cache, letter, AutoMount.IsChecked == true, null, _defaults.CachePath));
        }
        else config = await _client.SendAsync<AttachDiskRequest, DiskConfiguration>("AttachDisk", new AttachDiskRequest(DiskName.Text, Provider, CurrentPath(), _inspection.Manifest!, cache, letter, AutoMount.IsChecked == true, null, _defaults.CachePath));
        // Setting DialogResult closes the modal window with a true result that the caller can
        // read.
        CreatedDiskId = config.DiskId; DialogResult = true;
    });


    private async Task RecoverCloudDiskAsync(long cache, char letter)
    {
        // Only OneDrive and Google Drive pass this check, and a manifest is required because the
        // request carries it.
        if (!IsOpaqueCloudProvider || Provider == BelviFen.Management.StorageProvider.Dropbox || _inspection?.Manifest is null)
            throw new InvalidOperationException(Localization.T("Recovery Fork jest dostępny tylko dla dysku installation-bound.", "Recovery Fork is available only for an installation-bound disk."));
        // The top history entry is the parent of the disk folder, where the copy is placed; with
        // no history, as at the root, recovery cannot continue.
        if (!_cloudHistory.TryPeek(out var parent) || string.IsNullOrWhiteSpace(parent.Parent)) throw new InvalidOperationException(Localization.T("Nie można ustalić folderu nadrzędnego. Wróć poziom wyżej i ponownie wejdź do folderu dysku.", "The parent folder could not be determined. Go up one level and open the disk folder again."));
        char[] invalid = ['\\','/',':','*','?','"','<','>','|'];
        // Characters that are not allowed in Windows file names become '-', and an empty or blank
        // name falls back to "BelviFen". For example "A/B:1" gives "A-B-1".
        var baseName = string.Concat((string.IsNullOrWhiteSpace(DiskName.Text) ? "BelviFen" : DiskName.Text.Trim()).Select(character => invalid.Contains(character) ? '-' : character));
        // The local-clock stamp in yyyyMMdd-HHmmss form makes names differ when recoveries are a
        // second or more apart.
        var destinationName = $"{baseName}-Recovered-{DateTime.Now:yyyyMMdd-HHmmss}";
        var preparation = await _client.SendAsync<PrepareRecoveryForkRequest, RecoveryForkPreparation>("PrepareRecoveryFork", new PrepareRecoveryForkRequest(Provider, CurrentPath(), parent.Parent, destinationName, _inspection.Manifest));
        // The service may choose a different folder name, and the confirmation shows that name
        // when it is given.
        var cloudName = preparation.DestinationFolderName ?? destinationName;
        var confirm = DevExpress.Xpf.Core.DXMessageBox.Show(
            $"{Localization.T("Recovery utworzy nową, niezależną kopię w tym samym", "Recovery will create a new, independent copy in the same")} {BelviFen.Management.ProviderProductCatalog.Get(Provider).DisplayName}.\n\n" +
            $"{Localization.T("Folder docelowy", "Destination folder")}: {cloudName}\n" +
            $"{Localization.T("Obiekty", "Objects")}: {preparation.ObjectCount}\n" +
            $"{Localization.T("Dane zaalokowane", "Allocated data")}: {MainWindow.Size(preparation.AllocatedBytes)}\n" +
            $"{Localization.T("Wymagane dodatkowe miejsce", "Additional space required")}: {Localization.T("około", "approximately")} {MainWindow.Size(preparation.RequiredAdditionalBytes)}\n\n" +
            Localization.T("Źródłowy dysk nie zostanie zmodyfikowany. Po skopiowaniu BelviFen wykona pełną weryfikację i dopiero wtedy zapisze nową konfigurację. Kontynuować?", "The source disk will not be modified. After copying, BelviFen will perform a full verification before saving the new configuration. Continue?"),
            $"Recovery Fork {BelviFen.Management.ProviderProductCatalog.Get(Provider).DisplayName}", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes stops before BeginRecoveryFork, so only the preparation
        // request has been sent.
        if (confirm != MessageBoxResult.Yes) return;

        var progress = await _client.SendAsync<BeginRecoveryForkRequest, BelviFen.Management.ManagementOperationProgress>("BeginRecoveryFork", new BeginRecoveryForkRequest(preparation.TransactionId, DiskName.Text, cache, letter, AutoMount.IsChecked == true, _defaults.CachePath));
        var window = new OperationProgressWindow(_client, progress) { Owner = this };
        // The progress window is modal, so FinalProgress is read only after it closes.
        window.ShowDialog();
        // A failed run throws and GuardAsync shows it; any other unfinished state returns quietly
        // and the dialog stays open.
        if (window.FinalProgress?.State != BelviFen.Management.ManagementOperationState.Completed)
        {
            if (window.FinalProgress?.State == BelviFen.Management.ManagementOperationState.Failed)
                throw new BelviFen.Management.ManagementException(window.FinalProgress.Message ?? Localization.T("Recovery Fork nie powiódł się.", "Recovery Fork failed."), window.FinalProgress.TechnicalDetails);
            return;
        }
        // The new disk's ID comes from the preparation step, not from the progress result.
        CreatedDiskId = preparation.DestinationDiskId; DialogResult = true;
    }

    /// <summary>
    /// Every event handler runs through this, so no exception escapes an async void method and each
    /// failure is shown through MainWindow.ShowError.
    /// </summary>
    private static async Task GuardAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { MainWindow.ShowError(ex); }
    }
    private bool IsOpaqueCloudProvider => Provider is BelviFen.Management.StorageProvider.GoogleDrive or BelviFen.Management.StorageProvider.OneDrive;
    /// <summary>
    /// Only OneDrive and Google Drive use _remotePath; other providers send the visible path text.
    /// </summary>
    private string CurrentPath() => IsOpaqueCloudProvider ? _remotePath : FolderPath.Text;
    private BelviFen.Management.StorageProvider Provider => SelectedProvider.Provider;
    /// <summary>
    /// Reading Provider with nothing selected throws, and inside GuardAsync that shows as an error.
    /// </summary>
    private ProviderChoice SelectedProvider => ProviderBox.SelectedItem as ProviderChoice ?? throw new InvalidOperationException(Localization.T("Wybierz dostawcę storage.", "Select a storage provider."));
    private sealed record ProviderChoice(BelviFen.Management.StorageProvider Provider, string DisplayName);
}
