/*
 * Starts the BelviFen Windows service. It creates the shared data folder and a rolling log, then
 * logs the build version. It binds each OAuth, licensing, provider and disk-lifecycle section of
 * configuration to an options object, using defaults when the section is absent, and registers
 * each one as a singleton. File-backed stores all point into the data folder. Licensing and disk
 * management are wired through factories that pick implementations by platform. The host then runs
 * ManagementWorker until shutdown.
 */
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Licensing.Client;
using BelviFen.Service;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;
using System.Reflection;

// CommonApplicationData is machine-wide, so every store, credential and log below shares one
// folder regardless of the account the service runs under.
var appDataPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "BelviFen");
// Created first because the log and every JSON store below write beneath this folder.
Directory.CreateDirectory(appDataPath);
var log = new RollingFileLog(Path.Combine(appDataPath, "Logs"));
var entryAssembly = Assembly.GetExecutingAssembly();
var informationalVersion =
    entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
    ?? "unknown";
// Assembly.Location is empty when the app is published as a single file, and the file version then
// falls back to "unknown".
var fileVersion = (entryAssembly.Location.Length == 0
    ? null
    : FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion) ?? "unknown";
log.Write(
    $"BelviFen Service starting version={informationalVersion} fileVersion={fileVersion}");

// Using the executable's directory as content root means configuration files are found beside the
// binary rather than in the process's current directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddWindowsService(options => options.ServiceName = "BelviFen");

// A missing section yields null from Get, so the defaults in DropboxOAuthOptions apply.
var dropboxOptions = builder.Configuration.GetSection("DropboxOAuth").Get<DropboxOAuthOptions>()
                     ?? new DropboxOAuthOptions();
builder.Services.AddSingleton(dropboxOptions);
builder.Services.AddSingleton<DropboxOAuthCoordinator>();
var oneDriveOptions = builder.Configuration.GetSection("OneDriveOAuth").Get<OneDriveOAuthOptions>()
                      ?? new OneDriveOAuthOptions();
builder.Services.AddSingleton(oneDriveOptions);
builder.Services.AddSingleton<OneDriveOAuthCoordinator>();
var googleDriveOptions = builder.Configuration
    .GetSection("GoogleDriveOAuth")
    .Get<GoogleDriveOAuthOptions>()
                         ?? new GoogleDriveOAuthOptions();
var googleDriveSecretSource = "configuration";
// The secret is looked up in this order: configuration, then the process environment variable,
// then on Windows the user-level variable. The first non-blank value wins and is trimmed, and the
// source label records which one applied.
if (string.IsNullOrWhiteSpace(googleDriveOptions.ClientSecret))
{
    var machineOrProcessSecret =
        Environment.GetEnvironmentVariable("BELVIFEN_GOOGLE_DRIVE_CLIENT_SECRET");
    if (string.IsNullOrWhiteSpace(machineOrProcessSecret) && OperatingSystem.IsWindows())
    {
        machineOrProcessSecret = Environment.GetEnvironmentVariable(
            "BELVIFEN_GOOGLE_DRIVE_CLIENT_SECRET",
            EnvironmentVariableTarget.User);
    }

    if (!string.IsNullOrWhiteSpace(machineOrProcessSecret))
    {
        // A with-expression builds a new options instance, so the one registered below carries the
        // merged secret.
        googleDriveOptions = googleDriveOptions with
        {
            ClientSecret = machineOrProcessSecret.Trim()
        };
        googleDriveSecretSource = "developer-environment";
    }
    else
    {
        googleDriveSecretSource = "missing";
    }
}

log.Write(
    $"OAuth configuration loaded contentRoot={builder.Environment.ContentRootPath} " +
    $"dropboxAppKeyConfigured={!string.IsNullOrWhiteSpace(dropboxOptions.AppKey)} " +
    $"oneDriveClientIdConfigured={!string.IsNullOrWhiteSpace(oneDriveOptions.ClientId)} " +
    $"googleDriveClientIdConfigured={!string.IsNullOrWhiteSpace(googleDriveOptions.ClientId)} " +
    // Only boolean status is logged. Client-secret values are never written to logs.
    $"googleDriveClientSecretConfigured={!string.IsNullOrWhiteSpace(googleDriveOptions.ClientSecret)} " +
    $"googleDriveClientSecretSource={googleDriveSecretSource}");
// Registered only after the secret lookup, so GoogleDriveOAuthCoordinator receives the merged
// options.
builder.Services.AddSingleton(googleDriveOptions);
builder.Services.AddSingleton<GoogleDriveOAuthCoordinator>();
var providerAvailability = builder.Configuration
    .GetSection("ProviderAvailability")
    .Get<ProviderAvailabilityOptions>()
    ?? new ProviderAvailabilityOptions();
log.Write(
    $"Provider availability googleDriveDisksEnabled={providerAvailability.GoogleDriveDisksEnabled}");
builder.Services.AddSingleton(providerAvailability);
builder.Services.AddSingleton(log);
builder.Services.AddSingleton(new InstallationIdentityStore(
    Path.Combine(appDataPath, "installation.json")));
// A fresh Guid is made on each start, so every process run gets a distinct instance identity even
// with the same data folder.
var instanceIdentity = new ServiceInstanceIdentity(Guid.NewGuid(), appDataPath);
builder.Services.AddSingleton(instanceIdentity);
builder.Services.AddSingleton<IDiskConfigurationStore>(
    new JsonDiskConfigurationStore(Path.Combine(appDataPath, "disks.json")));
builder.Services.AddSingleton<IProviderConfigurationStore>(
    new JsonProviderConfigurationStore(Path.Combine(appDataPath, "providers.json")));
var credentialDirectory = Path.Combine(appDataPath, "Credentials");
builder.Services.AddSingleton<ICredentialVault>(
    new EncryptedJsonCredentialVault(
        Path.Combine(credentialDirectory, "credentials.json"),
        credentialDirectory));
var licensingOptions = builder.Configuration.GetSection("Licensing")
                         .Get<LicensingClientOptions>()
                     ?? new LicensingClientOptions();
// Runs before the host is built, so any exception it throws ends startup before the service
// registers.
licensingOptions.Validate();
builder.Services.AddSingleton(licensingOptions);
builder.Services.AddSingleton(new LicenseStateStore(Path.Combine(appDataPath, "license-state.json")));
builder.Services.AddSingleton<ILicenseDeviceSecretStore, CredentialLicenseDeviceSecretStore>();
// Off Windows a stand-in hashes this machine's id in place of the registry MachineGuid.
if (OperatingSystem.IsWindows())
    builder.Services.AddSingleton<IDeviceFingerprintProvider, WindowsDeviceFingerprintProvider>();
else
    builder.Services.AddSingleton<IDeviceFingerprintProvider>(new StandInDeviceFingerprintProvider());
builder.Services.AddSingleton<LicenseCertificateVerifier>();
// The factory runs when the client is first resolved. If ApiBaseUrl is not an absolute URI,
// requests go to the loopback address given here.
builder.Services.AddSingleton<ILicenseApiClient>(_ =>
{
    var uri = Uri.TryCreate(licensingOptions.ApiBaseUrl, UriKind.Absolute, out var parsed)
        ? parsed
        : new Uri("https://127.0.0.1/");
    return new LicenseApiClient(new HttpClient { BaseAddress = uri, Timeout = licensingOptions.RequestTimeout });
});
// Constructed by hand to pass two delegates: one resolves InstallationIdentityStore on each call
// to get or create the installation id, and the other sends messages to the rolling log.
builder.Services.AddSingleton(provider => new LicenseCoordinator(
    licensingOptions,
    provider.GetRequiredService<LicenseStateStore>(),
    provider.GetRequiredService<ILicenseDeviceSecretStore>(),
    provider.GetRequiredService<IDeviceFingerprintProvider>(),
    provider.GetRequiredService<ILicenseApiClient>(),
    provider.GetRequiredService<LicenseCertificateVerifier>(),
    cancellationToken => provider.GetRequiredService<InstallationIdentityStore>().GetOrCreateAsync(cancellationToken),
    log.Write));
builder.Services.AddSingleton<TargetRuntime>();
// Forwards to the TargetRuntime singleton, so both service types resolve to one shared instance.
builder.Services.AddSingleton<IDiskTargetRuntime>(provider => provider.GetRequiredService<TargetRuntime>());
// Off Windows a stand-in takes the place of the iSCSI initiator and disk management.
builder.Services.AddSingleton<IWindowsDiskManager>(
    _ => new SafeWindowsDiskManager(OperatingSystem.IsWindows()
        ? new PowerShellWindowsDiskManager(log.Write)
        : new StandInWindowsDiskManager(log.Write)));
var diskLifecycleOptions = builder.Configuration.GetSection("DiskLifecycle")
                             .Get<DiskLifecycleOptions>()
                         ?? new DiskLifecycleOptions();
builder.Services.AddSingleton(diskLifecycleOptions);
builder.Services.AddSingleton<DiskLifecycleCoordinator>();
builder.Services.AddSingleton<OperationProgressRegistry>();
builder.Services.AddSingleton<RecoveryCacheArchiver>();
builder.Services.AddSingleton<RecoveryService>();
builder.Services.AddSingleton<ManagementDispatcher>();
// ManagementWorker is the hosted entry point; the singletons above are created when it or its
// dependencies first ask for them.
builder.Services.AddHostedService<ManagementWorker>();

// Blocks until the host shuts down, such as when the Windows service is stopped.
await builder.Build().RunAsync();
