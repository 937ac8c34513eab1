/*
 * Starts the target process by reading TargetOptions from JSON and building the block storage
 * chosen by its Storage section: a flat file, or chunk storage over a local, Dropbox or cached
 * store. It then runs the iSCSI server until Ctrl+C and returns exit code 0 on a normal stop, or 1
 * when configuration, storage opening or the server fails. For chunk storage, a console loop
 * accepts status and flush-remote commands. A semaphore keeps a running flush from overlapping
 * storage disposal.
 */
using System.Text.Json;
using BelviFen.Core;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.File;
using BelviFen.Target;
using BelviFen.Management;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.Cache;

// The first argument, if given, is the config path; otherwise the relative name is tried in the
// current directory first.
string configPath = args.Length > 0 ? args[0] : "appsettings.json";

// Falls back to the executable's directory only when no argument was given, so an explicit path
// that does not exist fails below.
if (args.Length == 0 && !File.Exists(configPath))
    configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

TargetOptions options;
try
{
    await using FileStream stream = File.OpenRead(configPath);
    // A JSON null document deserializes to null and becomes an error; case-insensitive matching
    // accepts camelCase or PascalCase keys.
    options = await JsonSerializer.DeserializeAsync<TargetOptions>(stream,
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Plik konfiguracji jest pusty.");
}
catch (Exception ex)
{
    // Any read, parse or empty-file failure exits with code 1 before storage is opened.
    Console.Error.WriteLine($"Nie można wczytać konfiguracji '{configPath}': {ex.Message}");
    return 1;
}

using CancellationTokenSource shutdown = new();
// Setting e.Cancel keeps the process alive, so the token drives an orderly stop through the
// server's finally block and storage disposal.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; shutdown.Cancel(); };
try
{
    // Without a Storage section, the top-level BackingFile and DiskSize describe a File backend;
    // the defaults give belvifen-test.img with 1 << 30 = 1,073,741,824 bytes.
    StorageOptions storageOptions = options.Storage ?? new StorageOptions
    {
        Type = "File",
        Path = options.BackingFile,
        LogicalSize = options.DiskSize
    };
    // Storage opens before the server starts, so a failing backend ends the process with code 1
    // through the outer catch.
    IBlockStorage deviceStorage = await OpenStorageAsync(storageOptions, Log, shutdown.Token);
    await using (deviceStorage)
    {
        // The cast treats any non-chunk storage as the FileBlockStorage built by OpenStorageAsync.
        Log(deviceStorage is ChunkBlockStorage chunkStorage
            ? $"Backend chunkowy: chunk={chunkStorage.ChunkSize} B, diskId={chunkStorage.DiskId}"
            : $"Backend plikowy: {((FileBlockStorage)deviceStorage).Path}");
        using CancellationTokenSource operatorCommandsCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        // Held by a running flush-remote; taken below before the storage is disposed.
        using SemaphoreSlim operatorFlush = new(1, 1);
        // Operator commands are started only for chunk storage, and nothing awaits their task: the
        // console read it waits in does not end on cancellation.
        if (deviceStorage is ChunkBlockStorage operatorStorage)
        {
            _ = Task.Run(
                () => RunOperatorCommandsAsync(operatorStorage, operatorFlush, Log, operatorCommandsCancellation.Token),
                operatorCommandsCancellation.Token);
        }

        try
        {
            // Returns after shutdown is cancelled and the connections finish; an exception still
            // runs the finally block before the storage is disposed.
            await new IscsiTargetServer(options, deviceStorage, Log).RunAsync(shutdown.Token);
        }
        finally
        {
            // This stops the console reader on any server exit, including a failure, not only on
            // Ctrl+C, and waits for a flush-remote still running.
            operatorCommandsCancellation.Cancel();
            // Takes the semaphore with no token, so shutdown waits as long as a running
            // flush-remote needs before the storage is disposed.
            await operatorFlush.WaitAsync();
        }
    }
    // Reached only after the storage's DisposeAsync completes.
    Log("Target zatrzymany.");
    return 0;
}
catch (Exception ex)
{
    // Covers storage-opening and server failures and prints the full exception, including its
    // stack trace.
    Console.Error.WriteLine($"Błąd uruchomienia targetu: {ex}");
    return 1;
}
// Timestamps use local time with milliseconds and the UTC offset.
static void Log(string text) => Console.WriteLine($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {text}");

// Reads console lines until cancellation or end of input and runs each command against the chunk
// storage. Commands are trimmed and case-insensitive, and blank lines are ignored.
static async Task RunOperatorCommandsAsync(ChunkBlockStorage storage, SemaphoreSlim flush, Action<string> log, CancellationToken cancellationToken)
{
    log("Polecenia operatora: 'status', 'flush-remote'.");
    while (!cancellationToken.IsCancellationRequested)
    {
        string? line;
        try
        {
            // A cancelled read ends the loop quietly rather than failing.
            line = await Console.In.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            break;
        }

        // Null means standard input has ended, for example when it is redirected from a file.
        if (line is null)
            break;

        switch (line.Trim().ToLowerInvariant())
        {
            case "status":
                log($"Remote sync: Dirty={storage.DirtyChunkCount}");
                break;
            case "flush-remote":
                // Allows only one flush at a time; with the token already cancelled, this throws
                // instead of waiting.
                await flush.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    log($"Remote flush start: Dirty={storage.DirtyChunkCount}");
                    await storage.FlushRemoteAsync(cancellationToken).ConfigureAwait(false);
                    log($"Remote flush complete: Dirty={storage.DirtyChunkCount}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log($"Remote flush failed: {ex.GetType().Name}: {ex.Message}; Dirty={storage.DirtyChunkCount}");
                }
                finally
                {
                    // Released even after a failure, so the shutdown path can still acquire the
                    // semaphore.
                    flush.Release();
                }
                break;
            case "":
                break;
            default:
                log($"Nieznane polecenie '{line}'. Dostępne: status, flush-remote.");
                break;
        }
    }
}

static async ValueTask<IBlockStorage> OpenStorageAsync(StorageOptions options, Action<string> log, CancellationToken cancellationToken)
{
    // Type is trimmed and upper-cased, so " chunk" matches Chunk, and a null Type throws. For
    // Chunk without a ChunkStore section, Path serves as a Local chunk store directory.
    return (options.Type?.Trim().ToUpperInvariant()
            ?? throw new InvalidDataException("Storage.Type nie może być pusty.")) switch
    {
        "FILE" => new FileBlockStorage(options.Path, options.LogicalSize),
        "CHUNK" => await ChunkBlockStorage.OpenAsync(
            await OpenChunkStoreAsync(options.ChunkStore
                ?? new ChunkStoreOptions { Type = "Local", Path = options.Path },
                options.DiskId, log, cancellationToken).ConfigureAwait(false),
            options.LogicalSize, options.ChunkSize, options.SectorSize, options.DiskId,
            cancellationToken),
        _ => throw new InvalidDataException(
            $"Nieobsługiwany Storage.Type '{options.Type}'. Dozwolone wartości: File, Chunk.")
    };
}

// Builds the chunk store named by Type. Cached calls this method again for its Remote section, so
// the wrapped store can be Local, Dropbox or another Cached store. Dropbox and Cached require
// DiskId because it places each disk's data in its own folder.
static async ValueTask<IChunkStore> OpenChunkStoreAsync(
    ChunkStoreOptions chunkStoreOptions, Guid? diskId, Action<string> log,
    CancellationToken cancellationToken)
{
    switch (chunkStoreOptions.Type?.Trim().ToUpperInvariant())
    {
        case "LOCAL":
        {
            LocalChunkStore localStore = new(chunkStoreOptions.Path);
            log($"Chunk store Local: {Path.GetFullPath(chunkStoreOptions.Path)}");
            return localStore;
        }
        case "DROPBOX":
        {
            if (diskId is null || diskId.Value == Guid.Empty)
                throw new InvalidDataException("Storage.DiskId jest wymagany dla Dropbox, aby ponownie otworzyć ten sam zdalny dysk.");
            // Checked before the credential is fetched, so a bad timeout fails without opening the
            // vault.
            if (chunkStoreOptions.RequestTimeoutSeconds <= 0)
                throw new InvalidDataException("ChunkStore.RequestTimeoutSeconds musi być dodatni.");
            DropboxStoredCredential credential = await GetDropboxCredentialAsync(chunkStoreOptions, cancellationToken).ConfigureAwait(false);
            // A trailing slash on RootPath is removed first; with the default "/disks", the root
            // becomes "/disks/" followed by the hyphenated GUID.
            string remoteRootPath = $"{chunkStoreOptions.RootPath.TrimEnd('/')}/{diskId.Value:D}";
            DropboxChunkStore remoteStore = new(
                credential,
                remoteRootPath,
                log,
                chunkStoreOptions.MaxAttempts,
                TimeSpan.FromSeconds(chunkStoreOptions.RequestTimeoutSeconds));
            // The log line masks the credential.
            log($"Chunk store Dropbox: root={remoteRootPath}, credential=<ukryty>");
            return remoteStore;
        }
        case "CACHED":
        {
            if (diskId is null || diskId.Value == Guid.Empty)
                throw new InvalidDataException("Storage.DiskId jest wymagany dla trwałego cache.");
            CacheOptions cache = chunkStoreOptions.Cache
                ?? throw new InvalidDataException("ChunkStore.Cache jest wymagany dla typu Cached.");
            ChunkStoreOptions remoteOptions = chunkStoreOptions.Remote
                ?? throw new InvalidDataException("ChunkStore.Remote jest wymagany dla typu Cached.");
            // Only the intervals and the timeout are checked here; size, concurrency and attempt
            // counts pass through as configured.
            if (cache.ScanIntervalSeconds <= 0 || cache.StatusIntervalSeconds <= 0 || cache.ShutdownTimeoutSeconds <= 0)
                throw new InvalidDataException("Interwały i timeout cache muszą być dodatnie.");
            // The remote store opens first, recursing with the same DiskId, and becomes the
            // cache's backing store.
            IChunkStore remoteStore = await OpenChunkStoreAsync(remoteOptions, diskId, log, cancellationToken).ConfigureAwait(false);
            // Gives each disk its own cache directory under cache.Path, named by the hyphenated
            // DiskId.
            string cachePath = Path.Combine(cache.Path, diskId.Value.ToString("D"));
            // UploadDelayMilliseconds becomes a TimeSpan, so the default 1000 gives one second;
            // the other durations are read in seconds.
            CachedChunkStore cachedStore = await CachedChunkStore.OpenAsync(remoteStore, new CachedChunkStoreOptions
            {
                Path = cachePath,
                MaxSizeBytes = cache.MaxSizeBytes,
                UploadConcurrency = cache.UploadConcurrency,
                MaxUploadAttempts = cache.MaxUploadAttempts,
                UploadDelay = TimeSpan.FromMilliseconds(cache.UploadDelayMilliseconds),
                ScanInterval = TimeSpan.FromSeconds(cache.ScanIntervalSeconds),
                StatusInterval = TimeSpan.FromSeconds(cache.StatusIntervalSeconds),
                ShutdownTimeout = TimeSpan.FromSeconds(cache.ShutdownTimeoutSeconds)
            }, log, cancellationToken: cancellationToken).ConfigureAwait(false);
            log($"Chunk store Cached: path={cachePath}, max={cache.MaxSizeBytes} B, " +
                $"uploadConcurrency={cache.UploadConcurrency}, dirty={cachedStore.DirtyCount}");
            return cachedStore;
        }
        default:
            throw new InvalidDataException(
                $"Nieobsługiwany ChunkStore.Type '{chunkStoreOptions.Type}'. Dozwolone wartości: Local, Dropbox, Cached.");
    }
}

// Takes the credential id from CredentialId or, when that is blank, from the Dropbox entry in the
// provider configuration file. It then reads the secret from the encrypted vault and parses it.
static async Task<DropboxStoredCredential> GetDropboxCredentialAsync(ChunkStoreOptions options, CancellationToken cancellationToken)
{
    string? credentialId = options.CredentialId;
    if (string.IsNullOrWhiteSpace(credentialId))
    {
        JsonProviderConfigurationStore providers = new(options.ProviderConfigurationPath);
        // SingleOrDefault throws when more than one Dropbox entry exists; when there is none, the
        // id stays null and hits the error below.
        credentialId = (await providers.LoadAsync(cancellationToken).ConfigureAwait(false))
            .SingleOrDefault(item => item.Provider == StorageProvider.Dropbox)?.CredentialId;
    }

    if (string.IsNullOrWhiteSpace(credentialId))
        throw new InvalidDataException("Dropbox nie jest skonfigurowany. Połącz konto w GUI w sekcji Dostawcy chmury.");
    // Made absolute so GetDirectoryName gives a real directory even when the configured value is a
    // bare file name.
    string credentialStorePath = Path.GetFullPath(options.CredentialStorePath);

    EncryptedJsonCredentialVault vault = new(
        credentialStorePath,
        Path.GetDirectoryName(credentialStorePath));
    string secret = await vault.RetrieveAsync(credentialId, cancellationToken).ConfigureAwait(false);
    return DropboxStoredCredential.Parse(secret);
}
