/*
 * Runs the desktop management window: it polls a management service through one shared client,
 * renders the results, and sends commands when the user clicks. On load, and then on every
 * 3-second timer tick, RefreshAsync fetches the disk list, provider list, diagnostics snapshot and
 * license status in that order. It then rebuilds the grid rows, recovery combo, provider panels,
 * diagnostics page and license page. Long operations (mount, unmount, scans, repair, VHDX export)
 * return a progress handle that a modal OperationProgressWindow follows; its FinalProgress decides
 * what happens next. The _refreshing guard, the _licenseBusy flag and two alert-once sets are
 * shared across handlers, and handler errors go through RunAsync and ShowError.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Core;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using Microsoft.Win32;

namespace BelviFen.Desktop;

public partial class MainWindow : DXWindow, INotifyPropertyChanged
{
    /// <summary>
    /// Wraps one ManagementDiskView snapshot as a grid row. Every display property is computed from
    /// the captured Configuration and Status when it is read, so a row never changes after it is
    /// built; RefreshAsync builds new rows on each poll instead of updating old ones.
    /// </summary>
    public sealed class DiskRow(ManagementDiskView view)
    {
        /// <summary>
        /// Both Configuration and Status are taken from the view once, at construction, and are
        /// read-only afterwards.
        /// </summary>
        public DiskConfiguration Configuration { get; } = view.Configuration;
        internal DiskRuntimeStatus Status { get; } = view.Status;
        public string Name => Configuration.DisplayName;
        /// <summary>
        /// The preferred letter gets a colon appended, so 'E' shows as "E:".
        /// </summary>
        public string Drive => $"{Configuration.PreferredDriveLetter}:";
        /// <summary>
        /// Any provider value other than the three cloud services, including values added later to
        /// the enum, is labelled "Local / Test".
        /// </summary>
        public string Provider => Configuration.Provider switch
        {
            StorageProvider.Dropbox => "Dropbox",
            StorageProvider.OneDrive => "OneDrive",
            StorageProvider.GoogleDrive => "Google Drive",
            _ => "Local / Test"
        };
        public string RemotePath => Configuration.RemotePath;
        public string LogicalSize => MainWindow.Size(Configuration.LogicalSize);
        /// <summary>
        /// Mount states outside the four listed ones fall through to the localized "Error" label.
        /// </summary>
        public string State => Status.MountState switch
        {
            DiskMountState.Mounted => Localization.T("Podłączony", "Connected"),
            DiskMountState.Unmounted => Localization.T("Odłączony", "Disconnected"),
            DiskMountState.Mounting => Localization.T("Podłączanie...", "Connecting..."),
            DiskMountState.Unmounting => Localization.T("Odłączanie...", "Disconnecting..."),
            _ => Localization.T("Błąd", "Error")
        };
        /// <summary>
        /// Cloud states other than Online, Offline and Error, such as a local disk with no cloud
        /// side, show as "not applicable".
        /// </summary>
        public string Cloud => Status.Cloud switch { CloudState.Online => "Online", CloudState.Offline => Localization.T("Brak połączenia z chmurą", "No cloud connection"), CloudState.Error => Localization.T("Błąd", "Error"), _ => Localization.T("Nie dotyczy", "Not applicable") };
        /// <summary>
        /// Upload activity outranks dirty data. With UploadingChunks = 2 and DirtyChunks = 5 the
        /// text is "Synchronizing..."; with 0 and 5 it is "5 dirty chunks" (this text is not
        /// localized); with 0 and 0 it is "Synchronized".
        /// </summary>
        public string Sync => Status.UploadingChunks > 0 ? Localization.T("Synchronizacja...", "Synchronizing...") :
            Status.DirtyChunks != 0 ? $"{Status.DirtyChunks} dirty chunks" :
            Localization.T("Zsynchronizowany", "Synchronized");
        /// <summary>
        /// Pairs the chunk count with its byte size, e.g. 3 chunks and 5,242,880 bytes give "3 /
        /// 5.0 MB", with the decimal separator taken from the current culture.
        /// </summary>
        public string Dirty => $"{Status.DirtyChunks} / {MainWindow.Size(Status.DirtyBytes)}";
        public string Cache => MainWindow.Size(Status.CacheSizeBytes) + " / " + MainWindow.Size(Status.CacheLimitBytes);
        public string Health => MainWindow.HealthText(Status.Health);
        public string Integrity => MainWindow.IntegrityText(Status.IntegrityProtection);
        /// <summary>
        /// A full scan timestamp wins over a quick scan timestamp; if neither scan has run, an em
        /// dash is shown.
        /// </summary>
        public string LastVerification => Status.LastFullScan?.ToLocalTime().ToString("g") ?? Status.LastQuickScan?.ToLocalTime().ToString("g") ?? "—";
        /// <summary>
        /// CanMount and CanDelete need Unmounted, while CanDisconnect and CanScanIntegrity need
        /// Mounted, so none of the four is true while Mounting, Unmounting or in an error state.
        /// </summary>
        public bool CanMount => Status.MountState == DiskMountState.Unmounted;
        public bool CanDisconnect => Status.MountState == DiskMountState.Mounted;
        public bool CanDelete => Status.MountState == DiskMountState.Unmounted;
        public bool CanScanIntegrity => Status.MountState == DiskMountState.Mounted;
        /// <summary>
        /// This flag and IsIntegrityCritical drive the once-per-disk alert dialogs in RefreshAsync.
        /// </summary>
        public bool IsOwnershipCritical => Status.Ownership is OwnershipState.OwnershipUncertain or OwnershipState.OwnershipLost;
        public bool IsIntegrityCritical => Status.Health is DiskHealthState.Critical or DiskHealthState.Corrupted;
        /// <summary>
        /// Builds the multi-line text for Details_Click. The lease id is formatted with "N" (32 hex
        /// digits, no hyphens) and cut to its first 8 characters; each missing optional value shows
        /// as an em dash.
        /// </summary>
        public string Details => $"""
            Disk ID: {Configuration.DiskId}
            Target IQN: {Configuration.TargetIqn}
            Katalog zdalny: {Configuration.RemotePath}
            Stan: {State}
            Stan zdrowia: {Health}
            Integralność: {Integrity}
            Chmura: {Cloud}
            Ownership: {MainWindow.OwnershipText(Status.Ownership)}
            Lease ID: {Status.LeaseId?.ToString("N")[..8] ?? "—"}
            Fencing token: {Status.FencingToken?.ToString() ?? "—"}
            Lease expires: {Status.LeaseExpires?.ToLocalTime().ToString("G") ?? "—"}
            Dirty: {Dirty}
            Wysyłanie: {Status.UploadingChunks}
            Cache: {Cache}
            Chunks allocated/verified: {Status.AllocatedChunks}/{Status.VerifiedChunks}
            Corrupted/Missing: {Status.CorruptedChunks}/{Status.MissingChunks}
            Ostatnia weryfikacja: {LastVerification}
            Ostatni błąd integralności: {Status.LastIntegrityError ?? "—"}
            Ostatnia synchronizacja: {Status.LastRemoteSync?.ToLocalTime().ToString("g") ?? "—"}
            """;
    }
    /// <summary>
    /// One client instance carries every request from this window and is handed to the child
    /// dialogs, so they all talk to the same service endpoint.
    /// </summary>
    private readonly ManagementPipeClient _client = new("BelviFen.Management");
    /// <summary>
    /// Started in the constructor and stopped when the window closes; each tick runs a silent
    /// refresh.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Backing field for SelectedDisk. It is reassigned by refreshes, by grid selection and by
    /// CompleteAddAsync, so code that awaits should copy what it needs from it first.
    /// </summary>
    private MainWindow.DiskRow? _selectedDisk;
    public MainWindow.DiskRow? SelectedDisk
    {
        get => _selectedDisk;
        // Raises change notifications for both SelectedDisk and HasSelectedDisk, so bindings on
        // either one update when the selection moves.
        private set
        {
            _selectedDisk = value;
            Changed();
            Changed(nameof(HasSelectedDisk));
        }
    }
    public bool HasSelectedDisk => SelectedDisk is not null;
    /// <summary>
    /// Holds defaults until LoadSettingsAsync replaces them; AddDiskWindow receives whichever value
    /// is current.
    /// </summary>
    private DesktopSettings _settings = DesktopSettings.Default;
    /// <summary>
    /// The last provider views from RefreshProvidersAsync; each is null when the service did not
    /// list that provider. Only the Dropbox view is passed on, to its configuration window.
    /// </summary>
    private CloudProviderView? _dropboxProvider;
    private CloudProviderView? _oneDriveProvider;
    private CloudProviderView? _googleDriveProvider;
    /// <summary>
    /// The last license status received; SetLicenseBusy renders from it again so the busy flag
    /// takes effect.
    /// </summary>
    private LicenseStatusView? _licenseStatus;
    /// <summary>
    /// Reentrancy guard for RefreshAsync. Timer ticks and the continuations after awaits run on the
    /// UI dispatcher, so a plain bool is enough to stop refreshes from overlapping.
    /// </summary>
    private bool _refreshing;
    private bool _licenseBusy;
    /// <summary>
    /// HashSet.Add returns false for an id that is already present, so each disk raises the
    /// ownership alert at most once for the life of the window. Ids are never removed here.
    /// </summary>
    private readonly HashSet<Guid> _ownershipLossShown = [];
    /// <summary>
    /// The same once-per-disk rule applies to the integrity alert.
    /// </summary>
    private readonly HashSet<Guid> _integrityFailureShown = [];
    /// <summary>
    /// Last diagnostics snapshot, kept for CopyDiagnostics_Click; it stays null until a refresh
    /// gets as far as GetDiagnostics.
    /// </summary>
    private DiagnosticsSnapshot? _diagnostics;

    /// <summary>
    /// Settings load before the first refresh, inside Loaded. The timer starts at once, so a tick
    /// that arrives while the load-time refresh is still running is dropped by the _refreshing
    /// guard.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Localization.Apply(this);
        // Binding the window to itself lets XAML bindings reach SelectedDisk and HasSelectedDisk,
        // which are kept current through PropertyChanged.
        DataContext = this;
        Loaded += async (_, _) =>
        {
            await LoadSettingsAsync();
            await RefreshAsync();
        };
        Closed += (_, _) => _timer.Stop();
        _timer.Tick += async (_, _) => await RefreshAsync(silent: true);
        _timer.Start();
    }

    /// <summary>
    /// The steps run in a fixed order, and any exception stops the rest. For example, if
    /// GetDiagnostics throws, the disks and providers are already updated, but the diagnostics and
    /// license pages keep their earlier values and the status text reports the service as
    /// unavailable. With silent set (timer ticks and post-action refreshes), failures produce no
    /// dialog.
    /// </summary>
    private async Task RefreshAsync(bool silent = false)
    {
        // A call made while another refresh runs is dropped, not queued, which is why
        // CompleteAddAsync waits for the flag to clear.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // The selected id is captured before the rows are replaced, because the new DiskRow
            // objects never equal the old ones by reference; the selection is matched again by
            // DiskId.
            var selectedId = SelectedDisk?.Configuration.DiskId;
            var rows = (await _client.SendAsync<object, ManagementDiskView[]>("ListDisks", new()))
                .Select(view => new DiskRow(view)).ToArray();
            // Add runs lazily as the loop enumerates and only for critical rows, because &&
            // short-circuits. A disk is therefore recorded only when it actually triggers an
            // alert, and a later refresh skips it.
            foreach (var row in rows.Where(row => row.IsOwnershipCritical && _ownershipLossShown.Add(row.Configuration.DiskId)))
            {
                // The dialog is modal and _refreshing stays true while it is open, so timer ticks
                // during that time do no work.
                DXMessageBox.Show(
                    Localization.T("Utracono wyłączne prawo zapisu do dysku.\n\nDla ochrony danych zapisy zostały zatrzymane.\nNie odłączaj ręcznie plików cache.",
                        "Exclusive write ownership of the disk was lost.\n\nWrites have been stopped to protect your data.\nDo not manually remove cache files."),
                    Localization.T("BelviFen — stan krytyczny", "BelviFen — critical status"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            foreach (var row in rows.Where(row => row.IsIntegrityCritical && _integrityFailureShown.Add(row.Configuration.DiskId)))
            {
                DXMessageBox.Show(
                    Localization.T("Wykryto problem integralności danych.\n\nDla ochrony danych uszkodzony zakres nie będzie zwracany do Windows, a jego upload został zablokowany.\n\nUruchom test integralności i sprawdź szczegóły.",
                        "A data integrity problem was detected.\n\nTo protect your data, the damaged range will not be returned to Windows and its upload has been blocked.\n\nRun an integrity check and review the details."),
                    Localization.T("BelviFen — integralność krytyczna", "BelviFen — critical integrity failure"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            DisksGrid.ItemsSource = rows;

            // The recovery combo selection is carried across refreshes by disk id. It falls back
            // to the first row, or to null when the list is empty.
            var recoveryId = (RecoveryDiskCombo.SelectedItem as DiskRow)?.Configuration.DiskId;
            RecoveryDiskCombo.ItemsSource = rows;
            RecoveryDiskCombo.SelectedItem = rows.FirstOrDefault(x => x.Configuration.DiskId == recoveryId) ?? rows.FirstOrDefault();
            // The main selection follows the same rule, and the grid is pointed at the same row
            // object so the grid and SelectedDisk agree.
            SelectedDisk = rows.FirstOrDefault(x => x.Configuration.DiskId == selectedId) ?? rows.FirstOrDefault();
            DisksGrid.SelectedItem = SelectedDisk;
            // The timestamp marks the last successful disk fetch, in the long time pattern.
            ServiceStatus.Text = $"{Localization.T("Usługa połączona", "Service connected")}\n{DateTime.Now:T}";
            await RefreshProvidersAsync();
            _diagnostics = await _client.SendAsync<object, DiagnosticsSnapshot>("GetDiagnostics", new());
            RenderDiagnostics(_diagnostics);
            _licenseStatus = await _client.SendAsync<object, LicenseStatusView>("GetLicenseStatus", new());
            RenderLicense(_licenseStatus);
            Localization.Apply(this);
        }
        catch (Exception ex)
        {
            ServiceStatus.Text = Localization.T("Usługa BelviFen jest niedostępna", "BelviFen Service is unavailable");
            if (!silent) ShowError(ex);
        }
        finally
        {
            // Clearing the flag in finally matters on the failure path: if it stayed set, every
            // later refresh would return at once.
            _refreshing = false;
        }
    }

    /// <summary>
    /// One ListProviders call feeds all three panels, and the first entry of each provider kind is
    /// used. Exceptions are not caught here; they reach RefreshAsync's handler or the RunAsync
    /// wrapper of whichever click caused the call.
    /// </summary>
    private async Task RefreshProvidersAsync()
    {
        var providers = await _client.SendAsync<object, CloudProviderView[]>("ListProviders", new());
        var dropbox = providers.FirstOrDefault(x => x.Provider == StorageProvider.Dropbox);
        var oneDrive = providers.FirstOrDefault(x => x.Provider == StorageProvider.OneDrive);
        var googleDrive = providers.FirstOrDefault(x => x.Provider == StorageProvider.GoogleDrive);
        _dropboxProvider = dropbox;
        _oneDriveProvider = oneDrive;
        _googleDriveProvider = googleDrive;
        // A provider that is missing or not configured shows "Nie skonfigurowano" in DarkOrange. A
        // configured one shows its mapped status in SeaGreen, whatever that status is. The "Stan:
        // " prefix is not localized.
        DropboxStatus.Text = "Stan: " + (dropbox?.IsConfigured == true ? ProviderStatusText(dropbox.Status) : "Nie skonfigurowano");
        DropboxStatus.Foreground = dropbox?.IsConfigured == true ? Brushes.SeaGreen : Brushes.DarkOrange;
        // The account line adds the Dropbox sign-in kind: OAuth PKCE with either a custom app or
        // the built-in one, or, for any other kind, a developer token. With no account the line is
        // empty.
        DropboxAccount.Text = dropbox?.Account is null
            ? ""
            : "Konto: " + dropbox.Account + "  •  " + (dropbox.AuthenticationKind == ProviderAuthenticationKind.OAuthPkce
                ? (dropbox.UseCustomApp ? "OAuth 2.0 • własna aplikacja" : "OAuth 2.0 • BelviFen")
                : "token developerski");
        ConfigureDropboxButton.Content = dropbox?.IsConfigured == true ? Localization.T("Połącz ponownie", "Reconnect") : Localization.T("Połącz z Dropbox", "Connect to Dropbox");
        // Disconnecting is offered only when a configuration exists.
        DisconnectDropboxButton.IsEnabled = dropbox?.IsConfigured == true;
        RenderProviderPolicy(dropbox, DropboxAdvantages, DropboxLimitations, DropboxRecovery);

        OneDriveStatus.Text = "Stan: " + (oneDrive?.IsConfigured == true ? ProviderStatusText(oneDrive.Status) : "Nie skonfigurowano");
        OneDriveStatus.Foreground = oneDrive?.IsConfigured == true ? Brushes.SeaGreen : Brushes.DarkOrange;
        OneDriveAccount.Text = oneDrive?.Account is null ? "" : "Konto: " + oneDrive.Account;
        ConfigureOneDriveButton.Content = oneDrive?.IsConfigured == true ? Localization.T("Połącz ponownie", "Reconnect") : Localization.T("Połącz z OneDrive", "Connect to OneDrive");
        DisconnectOneDriveButton.IsEnabled = oneDrive?.IsConfigured == true;
        RenderProviderPolicy(oneDrive, OneDriveAdvantages, OneDriveLimitations, OneDriveRecovery);

        GoogleDriveStatus.Text = "Stan: " + (googleDrive?.IsConfigured == true ? ProviderStatusText(googleDrive.Status) : "Nie skonfigurowano");
        GoogleDriveStatus.Foreground = googleDrive?.IsConfigured == true ? Brushes.SeaGreen : Brushes.DarkOrange;
        GoogleDriveAccount.Text = googleDrive?.Account is null ? "" : "Konto: " + googleDrive.Account;
        ConfigureGoogleDriveButton.Content = googleDrive?.IsConfigured == true ? Localization.T("Połącz ponownie", "Reconnect") : Localization.T("Połącz z Google Drive", "Connect to Google Drive");
        DisconnectGoogleDriveButton.IsEnabled = googleDrive?.IsConfigured == true;
        RenderProviderPolicy(googleDrive, GoogleDriveAdvantages, GoogleDriveLimitations, GoogleDriveRecovery);
    }

    /// <summary>
    /// Fills a provider's three policy blocks from Localization.ProviderPolicy, chosen by provider
    /// kind alone, so a provider that is listed but not configured still shows its policy text.
    /// </summary>
    private static void RenderProviderPolicy(CloudProviderView? provider, TextBlock advantages, TextBlock limitations, TextBlock recovery)
    {
        if (provider is null)
        {
            // A provider the service did not return leaves all three blocks empty.
            advantages.Text = limitations.Text = recovery.Text = string.Empty;
            return;
        }
        var policy = Localization.ProviderPolicy(provider.Provider);
        advantages.Text = Localization.T("Zalety", "Advantages") + ": " + policy.Advantages;
        limitations.Text = Localization.T("Ograniczenia", "Limitations") + ": " + policy.Limitations;
        recovery.Text = Localization.T("Przenoszenie i recovery", "Transfer and recovery") + ": " + policy.Recovery;
    }

    /// <summary>
    /// Copies a diagnostics snapshot into the diagnostics page. Each optional value that is null
    /// shows as an em dash, and times are converted to local time: sync time in the short "g"
    /// format, lease and scan times in the full "G" format.
    /// </summary>
    private void RenderDiagnostics(DiagnosticsSnapshot value)
    {
        DiagService.Text = ServiceStatusText(value.BelviFenService);
        DiagIscsi.Text = ServiceStatusText(value.IscsiService);
        DiagTarget.Text = value.TargetStatus;
        DiagDropbox.Text = ProviderStatusText(value.DropboxStatus);
        // A whitespace-only cache path is treated the same as a missing one.
        DiagCachePath.Text = string.IsNullOrWhiteSpace(value.CachePath) ? "—" : value.CachePath;
        DiagCacheUsage.Text = Size(value.CacheUsageBytes) + " / " + Size(value.CacheLimitBytes);
        DiagDirty.Text = $"{value.DirtyChunks} / {Size(value.DirtyBytes)}";
        DiagLastSync.Text = value.LastSync?.ToLocalTime().ToString("g") ?? "—";
        DiagOwnership.Text = OwnershipText(value.Ownership);
        DiagLeaseId.Text = value.LeaseId ?? "—";
        DiagFencingToken.Text = value.FencingToken?.ToString() ?? "—";
        DiagLastRenew.Text = value.LastLeaseRenew?.ToLocalTime().ToString("G") ?? "—";
        DiagLeaseExpires.Text = value.LeaseExpires?.ToLocalTime().ToString("G") ?? "—";

        DiagHealth.Text = HealthText(value.Health);
        DiagIntegrity.Text = IntegrityText(value.IntegrityProtection);
        DiagChunks.Text = $"{value.AllocatedChunks} / {value.VerifiedChunks}";
        DiagIntegrityFailures.Text = $"{value.CorruptedChunks} / {value.MissingChunks}";
        DiagLastQuickScan.Text = value.LastQuickScan?.ToLocalTime().ToString("G") ?? "—";
        DiagLastFullScan.Text = value.LastFullScan?.ToLocalTime().ToString("G") ?? "—";
        DiagLastIntegrityError.Text = value.LastIntegrityError ?? "—";
    }
    /// <summary>
    /// Each navigation element carries its page name in Tag. Exactly one matching page becomes
    /// visible and its navigation item is highlighted. A sender with no string Tag is ignored, and
    /// an unknown name hides every page and clears every highlight.
    /// </summary>
    private void Navigation_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string page }) return;
        DisksPage.Visibility = page == "Disks" ? Visibility.Visible : Visibility.Collapsed;
        ProvidersPage.Visibility = page == "Providers" ? Visibility.Visible : Visibility.Collapsed;
        LicensePage.Visibility = page == "License" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsPage.Visibility = page == "Diagnostics" ? Visibility.Visible : Visibility.Collapsed;
        RecoveryPage.Visibility = page == "Recovery" ? Visibility.Visible : Visibility.Collapsed;
        // A new highlight brush is created on every click; the other navigation items get
        // Transparent.
        var active = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        DisksNavigation.Background = page == "Disks" ? active : Brushes.Transparent;
        ProvidersNavigation.Background = page == "Providers" ? active : Brushes.Transparent;
        LicenseNavigation.Background = page == "License" ? active : Brushes.Transparent;
        SettingsNavigation.Background = page == "Settings" ? active : Brushes.Transparent;
        DiagnosticsNavigation.Background = page == "Diagnostics" ? active : Brushes.Transparent;
        RecoveryNavigation.Background = page == "Recovery" ? active : Brushes.Transparent;
    }
    /// <summary>
    /// Maps the license State string to a label and two hex colour strings; any state not listed
    /// falls through to the "Disabled" label and colours.
    /// </summary>
    private void RenderLicense(LicenseStatusView value)
    {
        var (label, foreground, badge) = value.State switch
        {
            "Licensed" => (Localization.T("Aktywna", "Active"), "#166534", "#DCFCE7"),
            "ReleaseGraceStart" or "ReleaseGraceActive" => (Localization.T("Okres dodatkowy", "Grace period"), "#9A3412", "#FFEDD5"),
            "OfflineGrace" => (Localization.T("Tryb offline", "Offline mode"), "#9A3412", "#FEF3C7"),
            "Expired" => (Localization.T("Wygasła", "Expired"), "#991B1B", "#FEE2E2"),
            "Invalid" => (Localization.T("Nieprawidłowa", "Invalid"), "#991B1B", "#FEE2E2"),
            "NotActivated" => (Localization.T("Nieaktywowana", "Not activated"), "#334155", "#E2E8F0"),
            _ => (Localization.T("Wyłączona", "Disabled"), "#475569", "#E2E8F0")
        };
        LicenseState.Text = label;
        // BrushConverter parses the hex strings; the null-forgiving operator covers its nullable
        // return.
        LicenseState.Foreground = (Brush)new BrushConverter().ConvertFromString(foreground)!;
        LicenseStateBadge.Background = (Brush)new BrushConverter().ConvertFromString(badge)!;
        // A message from the service takes priority; without one, the text follows
        // MayStartProtectedOperation.
        LicenseMessage.Text = value.Message
            ?? (value.MayStartProtectedOperation
                ? Localization.T("Licencja pozwala uruchamiać chronione operacje.", "The license permits protected operations.")
                : Localization.T("Licencja nie pozwala uruchamiać nowych operacji.", "The license does not permit new operations."));
        // An unrecognised kind is shown exactly as the service sent it.
        LicenseKind.Text = value.Kind switch
        {
            "trial" => Localization.T("Okres próbny", "Trial"),
            "subscription" => Localization.T("Subskrypcja", "Subscription"),
            "none" => "—",
            "development" => Localization.T("Tryb developerski", "Development mode"),
            _ => value.Kind
        };
        LicensePlan.Text = value.PlanCode is "none" or "unknown" ? "—" : value.PlanCode;
        // int.MaxValue is treated as "unlimited" and zero or a negative count as "none", so 5
        // shows as "5" and 0 as an em dash.
        LicenseSeats.Text = value.SeatCount == int.MaxValue
            ? Localization.T("Bez limitu", "Unlimited")
            : value.SeatCount > 0 ? value.SeatCount.ToString(Localization.Culture) : "—";
        // Only whether an activation id is present is shown; the id itself is not displayed.
        LicenseActivation.Text = value.ActivationId is null ? "—" : Localization.T("Aktywne na tym urządzeniu", "Active on this device");
        LicenseValidUntil.Text = FormatLicenseDate(value.LicensedUntil);
        LicenseRefreshAfter.Text = FormatLicenseDate(value.RefreshAfter);
        LicenseOfflineUntil.Text = FormatLicenseDate(value.OfflineUntil);
        LicenseLastContact.Text = FormatLicenseDate(value.LastSuccessfulContact);
        // The activation buttons are disabled while a license call is running or when the raw
        // state is "Disabled"; the key field follows the activate button.
        ActivateLicenseButton.IsEnabled = !_licenseBusy && value.State != "Disabled";
        ActivateAccountButton.IsEnabled = !_licenseBusy && value.State != "Disabled";
        LicenseKeyInput.IsEnabled = ActivateLicenseButton.IsEnabled;
        // Deactivation needs an existing activation, as well as no license call in progress.
        DeactivateLicenseButton.IsEnabled = !_licenseBusy && value.ActivationId is not null;
    }

    /// <summary>
    /// A missing date shows as an em dash; otherwise it is shown as local short date and time in
    /// the localization culture.
    /// </summary>
    private static string FormatLicenseDate(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("g", Localization.Culture) ?? "—";

    /// <summary>
    /// Once a status is known, the page is rendered again so that all button rules in RenderLicense
    /// take the busy flag into account. Before any status arrives, the buttons are set directly,
    /// and deactivation stays off because no activation is known.
    /// </summary>
    private void SetLicenseBusy(bool busy)
    {
        _licenseBusy = busy;
        if (_licenseStatus is not null) RenderLicense(_licenseStatus);
        else
        {
            ActivateLicenseButton.IsEnabled = !busy;
            ActivateAccountButton.IsEnabled = !busy;
            DeactivateLicenseButton.IsEnabled = false;
            LicenseKeyInput.IsEnabled = !busy;
        }
    }

    /// <summary>
    /// Busy is set around the request and cleared in finally, so the buttons come back even when
    /// the call fails; RunAsync then shows the error.
    /// </summary>
    private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            SetLicenseBusy(true);
            try
            {
                _licenseStatus = await _client.SendAsync<object, LicenseStatusView>("RefreshLicense", new());
                RenderLicense(_licenseStatus);
            }
            finally { SetLicenseBusy(false); }
        });
    }

    /// <summary>
    /// The pasted key is trimmed, and an empty key produces a warning without any request. The
    /// input is cleared only after a successful activation, so after a failure the key is still
    /// there for another attempt.
    /// </summary>
    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var pasted = LicenseKeyInput.Password.Trim();
            if (string.IsNullOrWhiteSpace(pasted))
            {
                DXMessageBox.Show(Localization.T("Wprowadź klucz licencyjny.", "Enter a license key."), "BelviFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SetLicenseBusy(true);
            try
            {
                _licenseStatus = await _client.SendAsync<ActivateLicenseRequest, LicenseStatusView>("ActivateLicense", new(pasted));
                LicenseKeyInput.Clear();
                RenderLicense(_licenseStatus);
                DXMessageBox.Show(Localization.T("Licencja została aktywowana na tym urządzeniu.", "The license has been activated on this device."), "BelviFen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { SetLicenseBusy(false); }
        });
    }

    /// <summary>
    /// Device-authorization sign-in: start the flow, show the user code, open the verification
    /// address, then poll the service every PollIntervalSeconds until ExpiresAt. For example, a
    /// 5-second interval with a 10-minute expiry allows about 120 polls. The license stays busy for
    /// the whole wait, and running out of time throws a TimeoutException that RunAsync reports.
    /// </summary>
    private async void ActivateWithAccount_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            SetLicenseBusy(true);
            try
            {
                var authorization = await _client.SendAsync<object, BeginLicenseDeviceAuthorizationView>("BeginLicenseDeviceAuthorization", new());
                LicenseMessage.Text = Localization.T(
                    $"W przeglądarce zatwierdź kod {authorization.UserCode}. Oczekiwanie na aktywację...",
                    $"Approve code {authorization.UserCode} in the browser. Waiting for activation...");
                // UseShellExecute is needed for the shell to open a URL with the default browser,
                // because .NET Process.Start does not use the shell by default.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authorization.VerificationUriComplete) { UseShellExecute = true });
                // The deadline is checked before the delay, so the last poll can land up to one
                // interval after ExpiresAt.
                while (DateTimeOffset.UtcNow < authorization.ExpiresAt)
                {
                    await Task.Delay(TimeSpan.FromSeconds(authorization.PollIntervalSeconds));
                    var poll = await _client.SendAsync<PollLicenseDeviceAuthorizationRequest, PollLicenseDeviceAuthorizationView>(
                        "PollLicenseDeviceAuthorization", new(authorization.DeviceCode));
                    // A poll that reports completion without a status does not end the loop;
                    // polling continues.
                    if (poll.Completed && poll.Status is not null)
                    {
                        _licenseStatus = poll.Status;
                        RenderLicense(_licenseStatus);
                        DXMessageBox.Show(Localization.T("Urządzenie zostało połączone z kontem i aktywowane.", "The device has been linked to the account and activated."), "BelviFen", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                throw new TimeoutException(Localization.T("Kod aktywacyjny wygasł. Rozpocznij logowanie ponownie.", "The activation code expired. Start sign-in again."));
            }
            finally { SetLicenseBusy(false); }
        });
    }

    /// <summary>
    /// Needs a Yes on the warning first. The bool result of DeactivateLicense is not used; the
    /// displayed state comes from a separate GetLicenseStatus call.
    /// </summary>
    private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (DXMessageBox.Show(Localization.T(
                "Dezaktywacja zwolni jedno stanowisko licencji. Wszystkie dyski muszą być odłączone, a cache w pełni zsynchronizowany. Kontynuować?",
                "Deactivation releases one license seat. All disks must be disconnected and the cache fully synchronized. Continue?"),
                Localization.T("BelviFen — dezaktywacja", "BelviFen — deactivation"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            SetLicenseBusy(true);
            try
            {
                await _client.SendAsync<object, bool>("DeactivateLicense", new());
                _licenseStatus = await _client.SendAsync<object, LicenseStatusView>("GetLicenseStatus", new());
                RenderLicense(_licenseStatus);
                DXMessageBox.Show(Localization.T("Urządzenie zostało dezaktywowane.", "The device has been deactivated."), "BelviFen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { SetLicenseBusy(false); }
        });
    }
    /// <summary>
    /// With nothing selected in the recovery combo this throws; every caller runs inside RunAsync,
    /// so the Polish message appears in the error dialog.
    /// </summary>
    private DiskRow RecoveryDisk => RecoveryDiskCombo.SelectedItem as DiskRow ?? throw new InvalidOperationException("Wybierz dysk w Recovery Center.");
    private async void RecoveryQuickScan_Click(object sender, RoutedEventArgs e) => await RunRecoveryScanAsync(IntegrityScanMode.Quick);
    private async void RecoveryFullScan_Click(object sender, RoutedEventArgs e) => await RunRecoveryScanAsync(IntegrityScanMode.Full);
    /// <summary>
    /// Starts a scan for the recovery disk and follows it in a modal progress window. A failed
    /// result opens the failure dialog. A result with a report updates the summary and shows the
    /// report. Any other result leaves the summary unchanged. A silent refresh runs in every case
    /// that gets past the start request.
    /// </summary>
    private async Task RunRecoveryScanAsync(IntegrityScanMode mode)
    {
        await RunAsync(async () =>
        {
            var disk = RecoveryDisk;
            var operation = await _client.SendAsync<IntegrityScanRequest, ManagementOperationProgress>("BeginRecoveryScan", new(disk.Configuration.DiskId, mode));
            var window = new OperationProgressWindow(_client, operation) { Owner = this };
            window.ShowDialog();
            if (window.FinalProgress is { State: ManagementOperationState.Failed } failed) ShowManagementFailure(failed);
            else if (window.FinalProgress?.IntegrityReport is { } report)
            {
                // A clean report reads, for example, "Chunks: 1200, dane: 4.7 GB, błędy: 0";
                // otherwise the text gives the corrupted, missing and conflict counts.
                RecoverySummary.Text = report.Success
                    ? $"Kontrola zakończona. Chunks: {report.ChunksChecked}, dane: {Size(report.BytesChecked)}, błędy: 0. Stan: Zdrowy."
                    : $"Kontrola wykryła problemy: corrupted={report.Corrupted}, missing={report.Missing}, conflicts={report.Conflicts}.";
                ShowIntegrityReport(report);
            }
            await RefreshAsync(true);
        });
    }
    /// <summary>
    /// Repair runs in two phases: AnalyzeRepair returns a plan, and BeginRepair executes that plan
    /// by its PlanId, so only the plan the user saw is run. An empty plan ends with an information
    /// dialog.
    /// </summary>
    private async void RecoveryRepair_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var disk = RecoveryDisk;
            var plan = await _client.SendAsync<AnalyzeRepairRequest, BelviFen.Recovery.RepairPlan>("AnalyzeRepair", new(disk.Configuration.DiskId));
            if (plan.Items.Count == 0)
            {
                RecoverySummary.Text = "Nie znaleziono problemów wymagających naprawy.";
                DXMessageBox.Show(RecoverySummary.Text, "Plan naprawy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // At most 20 items are listed. With 35 items the counts cover all 35, but only the
            // first 20 appear as lines.
            var lines = string.Join("\n", plan.Items.Take(20).Select(item => $"• {item.Key}: {PolishProblem(item.Problem)} — {(item.IsRepairable ? "można naprawić" : "UNRECOVERABLE")}"));
            var message = $"Plan naprawy\n\nNaprawialne: {plan.RepairableCount}\n" +
                $"Bez możliwości naprawy: {plan.UnrecoverableCount}\n\n{lines}";
            RecoverySummary.Text = message;
            // Even one unrecoverable item blocks the whole repair, including the repairable items;
            // the user gets an error dialog instead of a confirmation.
            if (plan.UnrecoverableCount > 0)
            {
                DXMessageBox.Show(message + "\n\nBelviFen nie utworzy ani nie wyzeruje brakujących danych.", "Plan naprawy — wymagana interwencja", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (DXMessageBox.Show(message + "\n\nRozpocząć naprawę z obowiązkowym read-back SHA-256?", "Plan naprawy", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var operation = await _client.SendAsync<ExecuteRepairRequest, ManagementOperationProgress>("BeginRepair", new(disk.Configuration.DiskId, plan.PlanId));
            var window = new OperationProgressWindow(_client, operation) { Owner = this };
            window.ShowDialog();
            if (window.FinalProgress is { State: ManagementOperationState.Failed } failed) ShowManagementFailure(failed);
            else RecoverySummary.Text = window.FinalProgress?.Message ?? "Naprawa zakończona.";
        });
    }
    /// <summary>
    /// Suggests a file name made from the disk name, with each character that Windows forbids in
    /// file names replaced by '_'; for example "Backup:1" becomes "Backup_1.vhdx".
    /// </summary>
    private async void ExportVhdx_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var disk = RecoveryDisk;
            var dialog = new SaveFileDialog
            {
                Title = "Eksportuj cały dysk BelviFen do dynamicznego VHDX",
                Filter = "Virtual Hard Disk v2 (*.vhdx)|*.vhdx",
                DefaultExt = ".vhdx",
                AddExtension = true,
                FileName = string.Concat(disk.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)) + ".vhdx"
            };
            // ShowDialog returns bool?, so both Cancel and null end the export before any request
            // is sent.
            if (dialog.ShowDialog(this) != true) return;
            var operation = await _client.SendAsync<ExportVhdxRequest, ManagementOperationProgress>(
                "BeginExportVhdx", new(disk.Configuration.DiskId, dialog.FileName, true));
            var window = new OperationProgressWindow(_client, operation) { Owner = this };
            window.ShowDialog();
            if (window.FinalProgress is { State: ManagementOperationState.Failed } failed)
                ShowManagementFailure(failed);
            else
            {
                RecoverySummary.Text = window.FinalProgress?.Message ?? "Eksport VHDX zakończony.";
                DXMessageBox.Show(RecoverySummary.Text, "BelviFen — eksport VHDX", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        });
    }
    /// <summary>
    /// The problem texts are Polish whatever the UI language is; an unlisted kind shows its enum
    /// name.
    /// </summary>
    private static string PolishProblem(BelviFen.Recovery.RecoveryProblemKind value) => value switch
    {
        BelviFen.Recovery.RecoveryProblemKind.RepairableCleanCache => "poprawna kopia CLEAN w cache",
        BelviFen.Recovery.RecoveryProblemKind.RepairableRemoteCopy => "poprawna kopia zdalna",
        BelviFen.Recovery.RecoveryProblemKind.RepairableProviderRevision => "poprawna wcześniejsza wersja Dropbox",
        BelviFen.Recovery.RecoveryProblemKind.MissingUnrecoverable => "brakujący fragment danych",
        BelviFen.Recovery.RecoveryProblemKind.CorruptedUnrecoverable => "uszkodzony fragment bez poprawnej kopii",
        BelviFen.Recovery.RecoveryProblemKind.MetadataConflict => "konflikt metadanych",
        BelviFen.Recovery.RecoveryProblemKind.RevisionConflict => "konflikt revision",
        BelviFen.Recovery.RecoveryProblemKind.DirtyLocalCorruption => "uszkodzone niezsynchonizowane dane lokalne",
        _ => value.ToString()
    };
    /// <summary>
    /// A null item, or one that is not a DiskRow, clears SelectedDisk.
    /// </summary>
    private void DiskSelection_Changed(object sender, SelectedItemChangedEventArgs e)
        => SelectedDisk = e.NewItem as DiskRow;

    /// <summary>
    /// Mounting retries in a loop. Any result other than Failed ends it, including a cancel or no
    /// result at all. A failure with any error code other than "RecoveryConflict" is shown and ends
    /// it. A RecoveryConflict asks the user, and on approval archives the local recovery cache and
    /// tries the mount again; declining ends the loop.
    /// </summary>
    private async void Mount_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (SelectedDisk is null) return;
        // The id is copied once, because a timer refresh can replace SelectedDisk while the modal
        // dialogs are open; every later request uses this same disk.
        var diskId = SelectedDisk.Configuration.DiskId;
        // A disk still waiting for first-time setup needs confirmation and a ResumeNewDiskSetup
        // call before the first mount attempt; a No cancels the whole mount.
        if (SelectedDisk.Configuration.NewDiskPendingInitialization)
        {
            if (DXMessageBox.Show("Ten dysk oczekuje na jednorazową inicjalizację. BelviFen ponownie zweryfikuje jego tożsamość przed utworzeniem GPT i NTFS. Kontynuować?",
                    "Inicjalizacja nowego dysku", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            await _client.SendAsync<object, bool>("ResumeNewDiskSetup", new { DiskId = diskId });
        }
        while (true)
        {
            var progress = await _client.SendAsync<object, ManagementOperationProgress>("BeginMount", new { DiskId = diskId });
            var window = new OperationProgressWindow(_client, progress) { Owner = this };
            window.ShowDialog();
            // The negated property pattern leaves the loop when the result is not Failed,
            // including when it is null. Past this point failure is known to be a Failed progress.
            if (window.FinalProgress is not { State: ManagementOperationState.Failed } failure) break;
            // Error codes are compared exactly, with ordinal, case-sensitive matching.
            if (!string.Equals(failure.ErrorCode, "RecoveryConflict", StringComparison.Ordinal))
            {
                ShowManagementFailure(failure);
                break;
            }

            var decision = new RecoveryConflictWindow { Owner = this };
            if (decision.ShowDialog() != true) break;
            var archive = await _client.SendAsync<ArchiveRecoveryCacheRequest, RecoveryArchiveResult>(
                "ArchiveRecoveryCache", new(diskId, true));
            DXMessageBox.Show(
                $"Lokalny cache recovery został bezpiecznie zarchiwizowany.\n\n" +
                $"WAL: {archive.WalFiles}\nRozmiar: {Size(archive.ArchivedBytes)}\n\n" +
                $"Archiwum:\n{archive.ArchivePath}\n\n" +
                "BelviFen ponowi teraz podłączanie z aktualną wersją z chmury.",
                "BelviFen — recovery zabezpieczone", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // One silent refresh follows however the loop ended.
        await RefreshAsync(silent: true);
    });

    /// <summary>
    /// Starts a normal unmount that waits for synchronization. A cancel returns with no refresh, a
    /// failure shows its message, and Completed goes straight to the refresh. Any other result
    /// leads to the retry, force or stay prompt.
    /// </summary>
    private async void Disconnect_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (SelectedDisk is null) return;
        var progress = await _client.SendAsync<object, ManagementOperationProgress>("BeginUnmount", new { SelectedDisk.Configuration.DiskId, DisconnectAnyway = false });
        var window = new OperationProgressWindow(_client, progress) { Owner = this };
        window.ShowDialog();
        if (window.FinalProgress is { State: ManagementOperationState.Canceled })
            return;
        if (window.FinalProgress is { State: ManagementOperationState.Failed } failure)
        {
            ShowManagementFailure(failure);
            return;
        }
        // A result that is neither Canceled, Failed nor Completed, or no result at all, means
        // synchronization did not finish. The user then chooses between retrying, forcing, or
        // staying connected.
        if (window.FinalProgress?.State != ManagementOperationState.Completed)
        {
            // The counts come from the final progress when it has them; otherwise they fall back
            // to the row's last known status.
            var decision = DXMessageBox.Show(
                $"Synchronizacja chmury nie została zakończona.\n\n{window.FinalProgress?.DirtyChunks ?? SelectedDisk.Status.DirtyChunks} dirty chunks / {Size(window.FinalProgress?.DirtyBytes ?? SelectedDisk.Status.DirtyBytes)} pozostaje bezpiecznie w lokalnym cache.\n\nTak = ponów synchronizację\nNie = odłącz mimo to\nAnuluj = pozostaw podłączony",
                "BelviFen", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Yes starts a fresh unmount by calling the click handler again, and this call ends
            // without refreshing; No falls through to the forced disconnect.
            if (decision == MessageBoxResult.Yes) { Disconnect_Click(this, new RoutedEventArgs()); return; }
            if (decision != MessageBoxResult.No) return;
            // The forced path sends Unmount with DisconnectAnyway set, as a direct request with no
            // progress window; the DisconnectResult it returns is not used.
            await _client.SendAsync<object, DisconnectResult>("Unmount", new { SelectedDisk.Configuration.DiskId, DisconnectAnyway = true });
        }
        await RefreshAsync(silent: true);
    });

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDisk is not null)
            DXMessageBox.Show(SelectedDisk.Details, SelectedDisk.Name, MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// A disk without integrity metadata can only be initialised, after a confirmation. Otherwise
    /// the Yes/No/Cancel answer picks Full, Quick or nothing. Both branches assign mode before it
    /// is used, so mode.Value cannot be null.
    /// </summary>
    private async void IntegrityScan_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (SelectedDisk is null) return;
        IntegrityScanMode? mode;
        if (SelectedDisk.Status.IntegrityProtection == IntegrityProtectionState.NotInitialized)
        {
            if (DXMessageBox.Show("Ten dysk pochodzi ze starszej wersji i nie ma jeszcze metadanych integralności.\n\nBelviFen odczyta istniejące chunki, policzy ich SHA-256 i włączy ochronę. Dane chunków nie zostaną zmienione. Kontynuować?",
                "Zainicjalizuj ochronę integralności", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            mode = IntegrityScanMode.Initialize;
        }
        else
        {
            var decision = DXMessageBox.Show("Wybierz zakres testu:\n\nTak — pełny test (pobranie i SHA-256 wszystkich chunków)\nNie — szybki test (metadata, obecność, revisions)\nAnuluj — przerwij",
                "Sprawdź integralność dysku", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (decision == MessageBoxResult.Cancel) return;
            mode = decision == MessageBoxResult.Yes ? IntegrityScanMode.Full : IntegrityScanMode.Quick;
        }

        var operation = await _client.SendAsync<IntegrityScanRequest, ManagementOperationProgress>(
            "BeginIntegrityScan", new(SelectedDisk.Configuration.DiskId, mode.Value));
        var window = new OperationProgressWindow(_client, operation) { Owner = this };
        window.ShowDialog();
        if (window.FinalProgress is { State: ManagementOperationState.Failed } failure)
            ShowManagementFailure(failure);
        else if (window.FinalProgress?.IntegrityReport is { } report)
            ShowIntegrityReport(report);
        await RefreshAsync(silent: true);
    });

    /// <summary>
    /// Lists at most the first five issues. The dialog icon follows Success, and the duration uses
    /// the TimeSpan "g" format.
    /// </summary>
    private static void ShowIntegrityReport(IntegrityScanReport report)
    {
        var issues = string.Join("\n", report.Issues.Take(5)
            .Select(issue => $"• {issue.Key}: {issue.State} — {issue.Message}"));
        DXMessageBox.Show(
            $"Wynik: {(report.Success ? "OK" : "WYKRYTO PROBLEMY")}\n\n" +
            $"Chunks checked: {report.ChunksChecked}\nBytes checked: {Size(report.BytesChecked)}\n" +
            $"Corrupted: {report.Corrupted}\nMissing: {report.Missing}\nConflicts: {report.Conflicts}\n" +
            $"Duration: {report.Duration:g}" +
            (issues.Length == 0 ? "" : "\n\nPierwsze problemy:\n" + issues),
            "Raport integralności", MessageBoxButton.OK,
            report.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    /// <summary>
    /// On OK the refresh is fire-and-forget; RefreshAsync catches its own exceptions, so discarding
    /// the task drops no error.
    /// </summary>
    private void EditDisk_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDisk is null) return;
        var window = new EditDiskWindow(_client, SelectedDisk.Configuration) { Owner = this };
        if (window.ShowDialog() == true) _ = RefreshAsync(silent: true);
    }

    /// <summary>
    /// Only the configuration is deleted, after a Yes on the warning; the dialog text says remote
    /// data and cache stay.
    /// </summary>
    private async void DeleteDisk_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (SelectedDisk is null) return;
        if (DXMessageBox.Show($"Usunąć konfigurację „{SelectedDisk.Name}”?\n\nDane zdalne i lokalny cache nie zostaną usunięte.",
                "Usuń konfigurację", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _client.SendAsync<object, bool>("DeleteDiskConfiguration", new { SelectedDisk.Configuration.DiskId });
        await RefreshAsync(silent: true);
    });

    /// <summary>
    /// On OK, CompleteAddAsync runs without being awaited, so the window stays responsive while the
    /// new disk is refreshed and mounted.
    /// </summary>
    private void AddDisk_Click(object sender, RoutedEventArgs e)
    {
        var window = new AddDiskWindow(_client, _settings) { Owner = this };
        if (window.ShowDialog() == true)
            _ = CompleteAddAsync(window.CreatedDiskId);
    }
    /// <summary>
    /// Refreshes, then selects the newly created disk by id and starts mounting it at once. With no
    /// id it only refreshes.
    /// </summary>
    private async Task CompleteAddAsync(Guid? diskId)
    {
        // A timer refresh still in flight would make this one return at once with the old rows,
        // so it is awaited first.
        while (_refreshing) await Task.Delay(50);
        await RefreshAsync(silent: true);
        if (diskId is null) return;
        // The grid source is the DiskRow array from the last refresh. If the new id is not in it,
        // SelectedDisk becomes null and no mount starts.
        SelectedDisk = (DisksGrid.ItemsSource as IEnumerable<DiskRow>)?.FirstOrDefault(x => x.Configuration.DiskId == diskId);
        if (SelectedDisk is not null) Mount_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// The last known Dropbox view is passed to the dialog. Provider panels are refreshed only when
    /// the dialog returns true.
    /// </summary>
    private async void ConfigureDropbox_Click(object sender, RoutedEventArgs e)
    {
        var window = new DropboxConfigurationWindow(_client, _dropboxProvider) { Owner = this };
        if (window.ShowDialog() == true) await RefreshProvidersAsync();
    }

    /// <summary>
    /// The message depends on IsConfigured: a connected account is shown with its name, otherwise a
    /// warning appears.
    /// </summary>
    private async void TestDropbox_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var provider = await _client.SendAsync<object, CloudProviderView>("TestConfiguredDropbox", new());
        DXMessageBox.Show(provider.IsConfigured ? $"Połączono z Dropbox.\n\nKonto: {provider.Account ?? "—"}" : "Dropbox nie jest skonfigurowany.",
            "Dropbox", MessageBoxButton.OK, provider.IsConfigured ? MessageBoxImage.Information : MessageBoxImage.Warning);
        await RefreshProvidersAsync();
    });

    private async void RemoveDropbox_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (DXMessageBox.Show("Rozłączyć konto Dropbox? Zaszyfrowany refresh token zostanie usunięty, a dyski Dropbox nie będą mogły zostać podłączone do czasu ponownego połączenia.", "Dropbox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _client.SendAsync<object, bool>("RemoveDropboxConfiguration", new());
        await RefreshProvidersAsync();
    });

    private async void ConfigureOneDrive_Click(object sender, RoutedEventArgs e)
    {
        var window = new OneDriveConfigurationWindow(_client) { Owner = this };
        if (window.ShowDialog() == true) await RefreshProvidersAsync();
    }

    /// <summary>
    /// The message does not check IsConfigured; any response that arrives without an exception is
    /// reported as connected.
    /// </summary>
    private async void TestOneDrive_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var provider = await _client.SendAsync<object, CloudProviderView>("TestConfiguredOneDrive", new());
        DXMessageBox.Show($"Połączono z OneDrive.\n\nKonto: {provider.Account ?? "—"}", "OneDrive", MessageBoxButton.OK, MessageBoxImage.Information);
        await RefreshProvidersAsync();
    });

    private async void RemoveOneDrive_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (DXMessageBox.Show("Rozłączyć konto OneDrive? Zaszyfrowany refresh token zostanie usunięty. Dane w OneDrive nie zostaną usunięte.", "OneDrive", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _client.SendAsync<object, bool>("RemoveOneDriveConfiguration", new());
        await RefreshProvidersAsync();
    });

    private async void ConfigureGoogleDrive_Click(object sender, RoutedEventArgs e)
    {
        var window = new GoogleDriveConfigurationWindow(_client) { Owner = this };
        if (window.ShowDialog() == true) await RefreshProvidersAsync();
    }

    /// <summary>
    /// Same as the OneDrive test: a response without an exception is reported as connected.
    /// </summary>
    private async void TestGoogleDrive_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var provider = await _client.SendAsync<object, CloudProviderView>("TestConfiguredGoogleDrive", new());
        DXMessageBox.Show($"Połączono z Google Drive.\n\nKonto: {provider.Account ?? "—"}", "Google Drive", MessageBoxButton.OK, MessageBoxImage.Information);
        await RefreshProvidersAsync();
    });

    private async void RemoveGoogleDrive_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (DXMessageBox.Show("Rozłączyć konto Google Drive? Zaszyfrowany refresh token zostanie usunięty. Dane w Google Drive nie zostaną usunięte.", "Google Drive", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _client.SendAsync<object, bool>("RemoveGoogleDriveConfiguration", new());
        await RefreshProvidersAsync();
    });

    /// <summary>
    /// Fills the settings page from stored settings. Range('D', 23) produces 'D' through 'Z' (68 to
    /// 90), so the offered letters run from "D:" to "Z:". The cache limit is shown in GiB as a
    /// decimal, e.g. 10,737,418,240 bytes shows as 10.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        var settings = _settings = await DesktopSettingsStore.LoadAsync();
        StartWithWindows.IsChecked = settings.StartWithWindows;
        DefaultDriveLetter.ItemsSource = Enumerable.Range('D', 23).Select(v => $"{(char)v}:").ToArray();
        DefaultDriveLetter.SelectedItem = $"{settings.DefaultDriveLetter}:";
        DefaultCachePath.Text = settings.CachePath;
        DefaultCacheLimit.Value = settings.CacheLimitBytes / 1024m / 1024 / 1024;
        LogLevel.ItemsSource = new[] { "Debug", "Information", "Warning", "Error" };
        LogLevel.SelectedItem = settings.LogLevel;
        // Only one close behaviour is offered, and saving writes that same value back.
        CloseBehavior.ItemsSource = new[] { "Zamknij tylko GUI" };
        CloseBehavior.SelectedItem = settings.CloseBehavior;
    }

    /// <summary>
    /// Builds settings from the controls. The drive letter is the first character of the selected
    /// item ("E:" gives 'E'), with 'E' used when nothing is selected. The GiB value is converted
    /// back to bytes, e.g. 2.5 gives 2,684,354,560. The checked cast throws OverflowException when
    /// the result does not fit in a long; RunAsync reports it and nothing is saved.
    /// </summary>
    private async void SaveSettings_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var settings = new DesktopSettings(
            StartWithWindows.IsChecked == true,
            DefaultDriveLetter.SelectedItem?.ToString()?[0] ?? 'E',
            DefaultCachePath.Text,
            checked((long)(Convert.ToDouble(DefaultCacheLimit.Value) * 1024 * 1024 * 1024)),
            LogLevel.SelectedItem?.ToString() ?? "Information",
            "Zamknij tylko GUI");
        await DesktopSettingsStore.SaveAsync(settings);
        // The in-memory settings change only after the store accepted them, so a failed save keeps
        // the earlier values for AddDiskWindow.
        _settings = settings;
        DXMessageBox.Show("Ustawienia zapisano.", "BelviFen", MessageBoxButton.OK, MessageBoxImage.Information);
    });

    /// <summary>
    /// The log folder path comes from the service and is passed to Explorer as its argument.
    /// </summary>
    private async void OpenLogs_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var path = await _client.SendAsync<object, string>("GetLogsPath", new());
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
    });

    /// <summary>
    /// Copies raw values (byte counts and enum names, not the localized texts) from the last
    /// snapshot; if no snapshot has arrived yet, nothing is copied.
    /// </summary>
    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (_diagnostics is null) return;
        Clipboard.SetText($"BelviFen Service: {_diagnostics.BelviFenService}\nMicrosoft iSCSI Service: {_diagnostics.IscsiService}\nTarget: {_diagnostics.TargetStatus}\nDropbox: {_diagnostics.DropboxStatus}\nCache: {_diagnostics.CachePath}\nCache usage: {_diagnostics.CacheUsageBytes}/{_diagnostics.CacheLimitBytes}\nDirty: {_diagnostics.DirtyChunks}/{_diagnostics.DirtyBytes}\nLast sync: {_diagnostics.LastSync}\nDisk health: {_diagnostics.Health}\nIntegrity: {_diagnostics.IntegrityProtection}\nAllocated/verified: {_diagnostics.AllocatedChunks}/{_diagnostics.VerifiedChunks}\nCorrupted/missing: {_diagnostics.CorruptedChunks}/{_diagnostics.MissingChunks}\nLast integrity error: {_diagnostics.LastIntegrityError}");
        DXMessageBox.Show(Localization.T("Diagnostyka została skopiowana do schowka.", "Diagnostics have been copied to the clipboard."), "BelviFen", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// A manual refresh shows errors, unlike a timer refresh, but it is still dropped if a refresh
    /// is already running.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Catches every exception from an action and shows it. The async void click handlers wrap
    /// their work in this, so exceptions do not escape to the dispatcher.
    /// </summary>
    private static async Task RunAsync(Func<Task> action)
    {
        try { await action(); } catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Shows the translated message first and offers technical details second. Details come from a
    /// ManagementException's TechnicalDetails, or from the full exception text for any other type;
    /// null details get a fallback line.
    /// </summary>
    internal static void ShowError(Exception ex)
    {
        var details = ex is ManagementException managed ? managed.TechnicalDetails : ex.ToString();
        if (DXMessageBox.Show(Localization.Translate(ex.Message) + "\n\n" + Localization.T("Wyświetlić szczegóły techniczne?", "Show technical details?"),
            "BelviFen", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            DXMessageBox.Show(details ?? Localization.T("Brak dodatkowych szczegółów.", "No additional details."),
                Localization.T("BelviFen — szczegóły techniczne", "BelviFen — technical details"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Turns a failed operation's progress into a ManagementException so it shows through the same
    /// two-step dialog; a missing message gets a Polish default.
    /// </summary>
    private static void ShowManagementFailure(ManagementOperationProgress failure)
        => ShowError(new ManagementException(failure.Message ?? "Operacja nie powiodła się.", failure.TechnicalDetails));

    /// <summary>
    /// Uses 1024-based units with one decimal place and the current culture's separator. For
    /// example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 1,073,741,824 gives "1.0 GB". GB is
    /// the largest unit, so 5 TiB shows as "5120.0 GB"; negative values take the bytes branch.
    /// </summary>
    internal static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024 / 1024:0.0} GB",
        >= 1024L * 1024 => $"{bytes / 1024d / 1024:0.0} MB",
        >= 1024 => $"{bytes / 1024d:0.0} KB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// Matches the Polish "running" word or the English "Stopped" without regard to case; any other
    /// status text is passed through unchanged.
    /// </summary>
    private static string ServiceStatusText(string status) => status switch
    {
        var value when value.Equals("Uruchomiona", StringComparison.OrdinalIgnoreCase) => Localization.T("Uruchomiona", "Running"),
        var value when value.Equals("Stopped", StringComparison.OrdinalIgnoreCase) => Localization.T("Zatrzymana", "Stopped"),
        _ => status
    };

    /// <summary>
    /// Matching here is exact and case-sensitive; unmatched provider status text is shown as
    /// received.
    /// </summary>
    private static string ProviderStatusText(string status) => status switch
    {
        "Połączono" => Localization.T("Połączono", "Connected"),
        "Nie skonfigurowano" => Localization.T("Nie skonfigurowano", "Not configured"),
        "Error" => Localization.T("Błąd", "Error"),
        _ => status
    };

    /// <summary>
    /// Any ownership state not listed, including one with no lease, shows as "No lease".
    /// </summary>
    private static string OwnershipText(OwnershipState state) => state switch
    {
        OwnershipState.Owned => Localization.T("Dysk dostępny (Owned)", "Disk available (Owned)"),
        OwnershipState.Acquiring => Localization.T("Przejmowanie dysku...", "Acquiring disk..."),
        OwnershipState.Renewing => Localization.T("Odnawianie lease...", "Renewing lease..."),
        OwnershipState.OwnershipUncertain => Localization.T("Stan dysku niepewny", "Disk ownership uncertain"),
        OwnershipState.OwnershipLost => Localization.T("Utracono prawo zapisu", "Write ownership lost"),
        OwnershipState.Releasing => Localization.T("Zwalnianie lease...", "Releasing lease..."),
        _ => Localization.T("Brak lease", "No lease")
    };


    /// <summary>
    /// Critical and Corrupted share one label; IsIntegrityCritical also treats both as critical.
    /// </summary>
    private static string HealthText(DiskHealthState state) => state switch
    {
        DiskHealthState.Healthy => Localization.T("Zdrowy", "Healthy"),
        DiskHealthState.Warning => Localization.T("Ostrzeżenie", "Warning"),
        DiskHealthState.Degraded => Localization.T("Zdegradowany", "Degraded"),
        DiskHealthState.Critical or DiskHealthState.Corrupted => Localization.T("Krytyczny", "Critical"),
        DiskHealthState.Verifying => Localization.T("Weryfikowanie...", "Verifying..."),
        _ => Localization.T("Nieznany", "Unknown")
    };

    /// <summary>
    /// Protection states without a mapping are shown by their enum name.
    /// </summary>
    private static string IntegrityText(IntegrityProtectionState state) => state switch
    {
        IntegrityProtectionState.Active => Localization.T("OK / ochrona aktywna", "OK / protection active"),
        IntegrityProtectionState.NotInitialized => Localization.T("Ochrona niezainicjalizowana", "Protection not initialized"),
        IntegrityProtectionState.Error => Localization.T("Błąd integralności", "Integrity error"),
        _ => state.ToString()
    };


    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills the name from the calling member, so the bare call in the
    /// SelectedDisk setter raises "SelectedDisk".
    /// </summary>
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
