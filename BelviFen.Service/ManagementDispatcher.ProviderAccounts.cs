/*
 * Connects, tests and disconnects Dropbox, OneDrive and Google Drive accounts for the management
 * service, keeping three stores in step: the provider list, the disk configurations and the
 * encrypted credentials. Each OAuth completion takes snapshots of the provider and disk lists and
 * checks through the Ensure helpers that affected disks are unmounted. It then exchanges the
 * callback for a credential, stores it under a fresh random id and proves it works with a live
 * call, and only then replaces the provider entry and rebinds disks. Any failure after the
 * credential is stored writes the snapshots back and deletes the new credential. Removal clears
 * disk credential ids first, then the provider entry, then the credential, so no saved list is
 * left pointing at a deleted credential.
 */
using System.ComponentModel;
using System.IO.Pipes;
using BelviFen.Cloud;
using BelviFen.Core;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using Microsoft.Win32;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    /// <summary>
    /// Finishes a Dropbox OAuth PKCE sign-in from the browser callback and returns the connected
    /// view, replacing any previous Dropbox account and rebinding Dropbox disks to the new
    /// credential.
    /// </summary>
    private async Task<CloudProviderView> CompleteDropboxOAuthAsync(
        CompleteDropboxOAuthRequest request,
        CancellationToken ct)
    {
        // The callback must parse as an absolute URI; a relative or malformed string throws before
        // any store is read or written.
        if (!Uri.TryCreate(request.CallbackUri, UriKind.Absolute, out var callback))
            throw new InvalidDataException("Callback OAuth jest nieprawidłowy.");
        // Both snapshots are materialized lists, so the lists built and saved later are separate
        // copies and these stay untouched for the rollback in the catch block.
        var previousProviders = (await providers.LoadAsync(ct).ConfigureAwait(false)).ToList();
        var previousDisks = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Runs before the code exchange and before any credential is stored, so a refusal here
        // leaves nothing to undo.
        EnsureDropboxDisksUnmounted(previousDisks);
        var completion = await dropboxOAuth.CompleteAsync(request.SessionId, callback, ct).ConfigureAwait(false);
        var result = completion.Authentication;
        // The "N" format gives 32 hex digits with no hyphens, e.g. "dropbox-oauth-" followed by
        // them; a fresh id per sign-in means it never equals the old one, so the comparison below
        // is true whenever an old entry exists.
        var credentialId = "dropbox-oauth-" + Guid.NewGuid().ToString("N");
        // Stored outside the try, but every later step is inside it, so the catch can always
        // delete this id.
        await credentials.StoreAsync(
                credentialId,
                DropboxStoredCredential.OAuth(result.RefreshToken, result.AppKey).Serialize(),
                ct)
            .ConfigureAwait(false);
        try
        {
            // The live test runs before any list references the new credential; if it fails, the
            // catch writes back snapshots that are still identical to what is saved.
            await using (var client = await DropboxClientAsync(credentialId, ct).ConfigureAwait(false))
                await client.TestConnectionAsync(ct).ConfigureAwait(false);
            var all = previousProviders.ToList();
            // SingleOrDefault throws if more than one Dropbox entry exists; being inside the try,
            // that also triggers the rollback.
            var old = previousProviders.SingleOrDefault(item => item.Provider == StorageProvider.Dropbox);
            // Removing every Dropbox entry before adding one keeps at most one Dropbox entry in
            // the saved list.
            all.RemoveAll(item => item.Provider == StorageProvider.Dropbox);
            // The custom app key is recorded only when a custom app was used; otherwise null is
            // stored even if the completion carries a key.
            all.Add(new ProviderConfiguration(
                StorageProvider.Dropbox,
                credentialId,
                result.DisplayName,
                DateTimeOffset.UtcNow,
                ProviderAuthenticationKind.OAuthPkce,
                result.AccountId,
                completion.UseCustomApp,
                completion.UseCustomApp ? completion.CustomAppKey : null));
            // Providers are saved before disks; if the disk save fails, the catch restores both
            // lists from the snapshots.
            await providers.SaveAsync(all, ct).ConfigureAwait(false);
            await configurations.SaveAsync(RebindDropboxDisks(previousDisks, credentialId), ct).ConfigureAwait(false);
            // The old credential is deleted only after both lists point at the new one, so a
            // failure earlier still leaves the old account usable after rollback.
            if (old is not null && !string.Equals(old.CredentialId, credentialId, StringComparison.Ordinal))
            {
                try
                {
                    // Only IOException is tolerated here; any other exception reaches the outer
                    // catch, which binds the earlier account again and deletes the new credential.
                    await credentials.DeleteAsync(old.CredentialId, ct).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // The new grant is already committed; a locked old credential
                    // file is left in place.
                }
            }
            // Logs the account id and the number of granted scopes, not any token material.
            log.Write($"Dropbox OAuth connected account={result.AccountId} scopes={result.GrantedScopes.Count}");
            // The last argument reports whether developer-token mode is enabled, so the caller can
            // show or hide the manual token option.
            return new CloudProviderView(
                StorageProvider.Dropbox,
                true,
                "Połączono",
                result.DisplayName,
                credentialId,
                ProviderAuthenticationKind.OAuthPkce,
                completion.UseCustomApp,
                completion.UseCustomApp ? completion.CustomAppKey : null,
                dropboxOAuth.DeveloperTokenEnabled);
        }
        catch
        {
            // Restoring the lists comes before deleting the credential, so neither saved list is
            // left referencing a removed id.
            await RestoreProviderBindingAsync(previousProviders, previousDisks).ConfigureAwait(false);
            // CancellationToken.None lets the cleanup run even when the failure came from ct being
            // cancelled.
            await credentials.DeleteAsync(credentialId, CancellationToken.None).ConfigureAwait(false);
            // A bare throw rethrows the original exception with its stack trace after the
            // rollback.
            throw;
        }
    }

    /// <summary>
    /// Starts a OneDrive OAuth PKCE session and returns its id, authorization and redirect URIs as
    /// strings, plus the expiry time.
    /// </summary>
    private BeginOneDriveOAuthResponse BeginOneDriveOAuth()
    {
        var start = oneDriveOAuth.Begin();
        // Only the first eight characters of the session id are logged; the range operator throws
        // if the id is shorter than eight.
        log.Write($"OneDrive OAuth PKCE started session={start.SessionId[..8]} redirect={start.RedirectUri}");
        return new BeginOneDriveOAuthResponse(
            start.SessionId,
            start.AuthorizationUri.ToString(),
            start.RedirectUri.ToString(),
            start.ExpiresUtc);
    }

    /// <summary>
    /// Finishes a OneDrive OAuth sign-in, replacing any earlier OneDrive account and pointing every
    /// OneDrive disk at the new credential; on failure the earlier binding is written back.
    /// </summary>
    private async Task<CloudProviderView> CompleteOneDriveOAuthAsync(
        CompleteOneDriveOAuthRequest request,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(request.CallbackUri, UriKind.Absolute, out var callback))
            throw new InvalidDataException("Callback OneDrive OAuth jest nieprawidłowy.");
        // Disks are loaded before providers so the mount check can refuse the request before
        // anything else is read.
        var disks = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        EnsureProviderDisksUnmounted(disks, StorageProvider.OneDrive, "OneDrive");
        // Read once, as on the Dropbox path: the new lists are built from these and the catch
        // block restores them.
        var previousProviders = await providers.LoadAsync(ct).ConfigureAwait(false);
        // A separate copy is needed because disks is changed in place by the rebinding loop below,
        // while the rollback must see the original ids.
        var previousDisks = disks.ToList();
        var credential = await oneDriveOAuth.CompleteAsync(request.SessionId, callback, ct).ConfigureAwait(false);
        var credentialId = "onedrive-oauth-" + Guid.NewGuid().ToString("N");
        await credentials.StoreAsync(credentialId, credential.Serialize(), ct).ConfigureAwait(false);
        try
        {
            // Constructed without a persistence callback; GetAsync only proves the fresh
            // credential yields an access token before it is bound anywhere.
            var tokens = new OneDriveAccessTokenProvider(credential);
            await tokens.GetAsync(ct).ConfigureAwait(false);
            var all = previousProviders.ToList();
            // Taken from the copy before the OneDrive entry is removed, so its credential id can
            // be deleted once the new binding is saved.
            var old = all.SingleOrDefault(item => item.Provider == StorageProvider.OneDrive);
            all.RemoveAll(item => item.Provider == StorageProvider.OneDrive);
            all.Add(new ProviderConfiguration(
                StorageProvider.OneDrive,
                credentialId,
                credential.DisplayName,
                DateTimeOffset.UtcNow,
                ProviderAuthenticationKind.OAuthPkce,
                credential.AccountId));
            await providers.SaveAsync(all, ct).ConfigureAwait(false);
            // Every OneDrive disk is rebound in place, e.g. three OneDrive disks all get the new
            // credential id while other providers' disks are left as they are.
            for (var index = 0; index < disks.Count; index++)
            {
                if (disks[index].Provider == StorageProvider.OneDrive)
                    disks[index] = disks[index] with { CredentialId = credentialId };
            }
            await configurations.SaveAsync(disks, ct).ConfigureAwait(false);
            // A failure here is caught by the catch below, which binds the earlier account again
            // before it deletes the new credential.
            if (old is not null &&
                !string.Equals(old.CredentialId, credentialId, StringComparison.Ordinal))
                await credentials.DeleteAsync(old.CredentialId, ct).ConfigureAwait(false);
            log.Write("OneDrive OAuth connected account=" + credential.AccountId +
                       " driveType=" + credential.DriveType);
            // The product catalog supplies the descriptive fields; unlike the Google Drive view,
            // the configurable flag is passed as a literal true.
            var descriptor = ProviderProductCatalog.Get(StorageProvider.OneDrive);
            return new CloudProviderView(StorageProvider.OneDrive,
                true,
                "Połączono",
                credential.DisplayName,
                credentialId,
                ProviderAuthenticationKind.OAuthPkce,
                false, null, false,
                descriptor.DisplayName, descriptor.Status, descriptor.MobilityPolicy,
                true, descriptor.ServerSideRecoveryImplemented,
                descriptor.Advantages, descriptor.Limitations, descriptor.RecoveryPolicy);
        }
        catch
        {
            // As on the Dropbox path, the provider and disk lists are restored first, so neither
            // references the deleted credential id.
            await RestoreProviderBindingAsync(previousProviders, previousDisks).ConfigureAwait(false);
            // Uses CancellationToken.None so the new credential is removed even when ct caused the
            // failure.
            await credentials.DeleteAsync(credentialId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks the saved OneDrive account by obtaining an access token, throwing
    /// InvalidOperationException when no OneDrive entry exists.
    /// </summary>
    private async Task<CloudProviderView> TestConfiguredOneDriveAsync(CancellationToken ct)
    {
        var providers = await this.providers.LoadAsync(ct).ConfigureAwait(false);
        var configured = providers.SingleOrDefault(item => item.Provider == StorageProvider.OneDrive) ??
                         throw new InvalidOperationException("OneDrive nie jest skonfigurowany.");
        var credential = await OneDriveCredentialAsync(configured.CredentialId, ct).ConfigureAwait(false);
        // The callback stores an updated credential under the same id, so a credential refreshed
        // during GetAsync is kept.
        var provider = new OneDriveAccessTokenProvider(
            credential,
            (updated, token) => PersistOneDriveCredentialAsync(configured.CredentialId, updated, token));
        await provider.GetAsync(ct).ConfigureAwait(false);
        var descriptor = ProviderProductCatalog.Get(StorageProvider.OneDrive);
        return new CloudProviderView(StorageProvider.OneDrive,
            true,
            "Połączono",
            credential.DisplayName,
            configured.CredentialId,
            ProviderAuthenticationKind.OAuthPkce,
            false, null, false,
            descriptor.DisplayName, descriptor.Status, descriptor.MobilityPolicy,
            true, descriptor.ServerSideRecoveryImplemented,
            descriptor.Advantages, descriptor.Limitations, descriptor.RecoveryPolicy);
    }

    /// <summary>
    /// Disconnects OneDrive locally and returns true both when no OneDrive entry existed and after
    /// removal; no remote revocation is made here.
    /// </summary>
    private async Task<bool> RemoveOneDriveConfigurationAsync(CancellationToken ct)
    {
        var providers = (await this.providers.LoadAsync(ct).ConfigureAwait(false)).ToList();
        var current = providers.SingleOrDefault(item => item.Provider == StorageProvider.OneDrive);
        if (current is null) return true;
        var disks = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // The mount check follows the early return, so an unconfigured provider never has its
        // disks checked.
        EnsureProviderDisksUnmounted(disks, StorageProvider.OneDrive, "OneDrive");
        // Disk bindings are cleared and saved before the provider entry is removed, so no saved
        // disk keeps a credential id that is about to be deleted.
        for (var index = 0; index < disks.Count; index++)
        {
            if (disks[index].Provider == StorageProvider.OneDrive)
                disks[index] = disks[index] with { CredentialId = null };
        }
        await configurations.SaveAsync(disks, ct).ConfigureAwait(false);
        providers.Remove(current);
        await this.providers.SaveAsync(providers, ct).ConfigureAwait(false);
        // Deleted last; if this throws, both lists already no longer reference the credential.
        await credentials.DeleteAsync(current.CredentialId, ct).ConfigureAwait(false);
        log.Write("OneDrive OAuth disconnected; encrypted refresh token removed locally.");
        return true;
    }

    /// <summary>
    /// Starts a Google Drive OAuth PKCE session, returning the same fields as the OneDrive start.
    /// </summary>
    private BeginGoogleDriveOAuthResponse BeginGoogleDriveOAuth()
    {
        var start = googleDriveOAuth.Begin();
        log.Write($"Google Drive OAuth PKCE started session={start.SessionId[..8]} redirect={start.RedirectUri}");
        return new BeginGoogleDriveOAuthResponse(
            start.SessionId,
            start.AuthorizationUri.ToString(),
            start.RedirectUri.ToString(),
            start.ExpiresUtc);
    }

    /// <summary>
    /// Finishes a Google Drive OAuth sign-in with the same snapshot, bind and rollback sequence as
    /// OneDrive, plus a folder listing as an extra live check.
    /// </summary>
    private async Task<CloudProviderView> CompleteGoogleDriveOAuthAsync(
        CompleteGoogleDriveOAuthRequest request,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(request.CallbackUri, UriKind.Absolute, out var callback))
            throw new InvalidDataException("Callback Google OAuth jest nieprawidłowy.");
        var disks = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        EnsureProviderDisksUnmounted(disks, StorageProvider.GoogleDrive, "Google Drive");
        var previousProviders = await providers.LoadAsync(ct).ConfigureAwait(false);
        var previousDisks = disks.ToList();
        // Only reached once the mount check has passed; the exchange happens before any credential
        // is stored.
        var credential = await googleDriveOAuth.CompleteAsync(request.SessionId, callback, ct).ConfigureAwait(false);
        var credentialId = "google-drive-oauth-" + Guid.NewGuid().ToString("N");
        await credentials.StoreAsync(credentialId, credential.Serialize(), ct).ConfigureAwait(false);
        try
        {
            var tokens = new GoogleDriveAccessTokenProvider(credential);
            await tokens.GetAsync(ct).ConfigureAwait(false);
            // Besides a token, a folder listing must succeed; a credential that yields a token but
            // fails the listing is rolled back.
            await using (var browser = new GoogleDriveProviderBrowser(credential, log: log.Write))
                await browser.ListFoldersAsync(null, ct).ConfigureAwait(false);
            var all = previousProviders.ToList();
            var old = all.SingleOrDefault(item => item.Provider == StorageProvider.GoogleDrive);
            all.RemoveAll(item => item.Provider == StorageProvider.GoogleDrive);
            all.Add(new ProviderConfiguration(
                StorageProvider.GoogleDrive,
                credentialId,
                credential.DisplayName,
                DateTimeOffset.UtcNow,
                ProviderAuthenticationKind.OAuthPkce,
                credential.AccountId));
            await providers.SaveAsync(all, ct).ConfigureAwait(false);
            // Rebinds every Google Drive disk in place; previousDisks keeps the original ids for
            // the catch.
            for (var index = 0; index < disks.Count; index++)
            {
                if (disks[index].Provider == StorageProvider.GoogleDrive)
                    disks[index] = disks[index] with { CredentialId = credentialId };
            }
            await configurations.SaveAsync(disks, ct).ConfigureAwait(false);
            // The old credential goes only after both saves succeed; a failure here is caught and
            // the earlier binding restored.
            if (old is not null &&
                !string.Equals(old.CredentialId, credentialId, StringComparison.Ordinal))
                await credentials.DeleteAsync(old.CredentialId, ct).ConfigureAwait(false);
            log.Write("Google Drive OAuth connected account=" + credential.AccountId);
            // The shared view builder keeps this result identical to what the configured test
            // returns.
            return GoogleDriveView(credential, credentialId);
        }
        catch
        {
            // Same rollback order as the other providers: lists first, then the new credential.
            await RestoreProviderBindingAsync(previousProviders, previousDisks).ConfigureAwait(false);
            await credentials.DeleteAsync(credentialId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks the saved Google Drive account with a token request and a folder listing, throwing
    /// InvalidOperationException when none is configured.
    /// </summary>
    private async Task<CloudProviderView> TestConfiguredGoogleDriveAsync(CancellationToken ct)
    {
        var providers = await this.providers.LoadAsync(ct).ConfigureAwait(false);
        var configured = providers.SingleOrDefault(item => item.Provider == StorageProvider.GoogleDrive) ??
                         throw new InvalidOperationException("Google Drive nie jest skonfigurowany.");
        var credential = await GoogleDriveCredentialAsync(configured.CredentialId, ct).ConfigureAwait(false);
        // Built without a persistence callback, unlike the OneDrive test, so a refreshed
        // credential is not written back here.
        var tokens = new GoogleDriveAccessTokenProvider(credential);
        await tokens.GetAsync(ct).ConfigureAwait(false);
        await using (var browser = new GoogleDriveProviderBrowser(credential, log: log.Write))
            await browser.ListFoldersAsync(null, ct).ConfigureAwait(false);
        return GoogleDriveView(credential, configured.CredentialId);
    }

    /// <summary>
    /// Builds the connected Google Drive view from the credential's display name and the catalog
    /// descriptor, including its own configurable flag.
    /// </summary>
    private static CloudProviderView GoogleDriveView(
        GoogleDriveStoredCredential credential,
        string credentialId)
    {
        var descriptor = ProviderProductCatalog.Get(StorageProvider.GoogleDrive);
        return new CloudProviderView(StorageProvider.GoogleDrive,
            true,
            "Połączono",
            credential.DisplayName,
            credentialId,
            ProviderAuthenticationKind.OAuthPkce,
            false,
            null,
            false,
            descriptor.DisplayName,
            descriptor.Status,
            descriptor.MobilityPolicy,
            descriptor.CanConfigure,
            descriptor.ServerSideRecoveryImplemented,
            descriptor.Advantages,
            descriptor.Limitations,
            descriptor.RecoveryPolicy);
    }

    /// <summary>
    /// Disconnects Google Drive locally in the same order as OneDrive removal, returning true
    /// whether or not an entry existed.
    /// </summary>
    private async Task<bool> RemoveGoogleDriveConfigurationAsync(CancellationToken ct)
    {
        var providers = (await this.providers.LoadAsync(ct).ConfigureAwait(false)).ToList();
        var current = providers.SingleOrDefault(item => item.Provider == StorageProvider.GoogleDrive);
        if (current is null) return true;
        var disks = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        EnsureProviderDisksUnmounted(disks, StorageProvider.GoogleDrive, "Google Drive");
        for (var index = 0; index < disks.Count; index++)
        {
            if (disks[index].Provider == StorageProvider.GoogleDrive)
                disks[index] = disks[index] with { CredentialId = null };
        }
        await configurations.SaveAsync(disks, ct).ConfigureAwait(false);
        providers.Remove(current);
        await this.providers.SaveAsync(providers, ct).ConfigureAwait(false);
        await credentials.DeleteAsync(current.CredentialId, ct).ConfigureAwait(false);
        log.Write("Google Drive OAuth disconnected; encrypted refresh token removed locally.");
        return true;
    }

    /// <summary>
    /// Tests the saved Dropbox account after running the provider migration, throwing
    /// InvalidDataException when no Dropbox entry or credential is found.
    /// </summary>
    private async Task<CloudProviderView> TestConfiguredDropboxAsync(CancellationToken ct)
    {
        await EnsureProviderMigrationAsync(ct).ConfigureAwait(false);
        var providers = await this.providers.LoadAsync(ct).ConfigureAwait(false);
        var provider = providers.SingleOrDefault(item => item.Provider == StorageProvider.Dropbox) ??
                       throw new InvalidDataException("Dropbox nie jest skonfigurowany.");
        // The credential id comes from the resolver rather than from the provider entry, with null
        // as its second argument.
        var credentialId = await ResolveCredentialAsync(StorageProvider.Dropbox, null, ct).ConfigureAwait(false) ??
                           throw new InvalidDataException("Brak credential Dropbox.");
        await using var client = await DropboxClientAsync(credentialId, ct);
        // The account name returned by the live test is shown instead of the stored display name.
        var account = await client.TestConnectionAsync(ct).ConfigureAwait(false);
        return new CloudProviderView(StorageProvider.Dropbox,
            true,
            "Połączono",
            account,
            credentialId,
            provider.AuthenticationKind,
            provider.UseCustomApp,
            provider.UseCustomApp ? provider.CustomAppKey : null,
            dropboxOAuth.DeveloperTokenEnabled);
    }

    /// <summary>
    /// Disconnects Dropbox, revoking the grant remotely before clearing local state; returns true
    /// when nothing was configured.
    /// </summary>
    private async Task<bool> RemoveDropboxConfigurationAsync(CancellationToken ct)
    {
        var providers = (await this.providers.LoadAsync(ct).ConfigureAwait(false)).ToList();
        var current = providers.SingleOrDefault(item => item.Provider == StorageProvider.Dropbox);
        if (current is null) return true;
        var disks = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Removal is refused while any Dropbox disk is in a state other than Unmounted, including
        // transitional states.
        if (disks.Where(item => item.Provider == StorageProvider.Dropbox)
            .Any(item => runtime.GetStatus(item.DiskId).MountState != DiskMountState.Unmounted))
            throw new InvalidOperationException(
                "Przed rozłączeniem konta Dropbox odłącz wszystkie dyski Dropbox.");
        // Other exceptions from the revoke call propagate before any local list or credential is
        // changed.
        try
        {
            await using var client = await DropboxClientAsync(current.CredentialId, ct).ConfigureAwait(false);
            await client.RevokeAsync(ct).ConfigureAwait(false);
        }
        catch (ChunkStoreAuthenticationException)
        {
            // A remote user revocation already removed the grant. Local
            // encrypted material is still cleared deliberately below.
            log.Write("Dropbox disconnect: remote grant was already inactive; removing local credential.");
        }
        // As with the other providers, disk bindings are cleared before the provider entry and
        // credential go.
        for (var index = 0; index < disks.Count; index++)
        {
            if (disks[index].Provider == StorageProvider.Dropbox)
                disks[index] = disks[index] with { CredentialId = null };
        }
        await configurations.SaveAsync(disks, ct).ConfigureAwait(false);
        providers.Remove(current);
        await this.providers.SaveAsync(providers, ct).ConfigureAwait(false);
        await credentials.DeleteAsync(current.CredentialId, ct).ConfigureAwait(false);
        log.Write("Dropbox OAuth disconnected; encrypted credential removed.");
        return true;
    }

    /// <summary>
    /// Stores a manual Dropbox access token and returns its new id; allowed only in developer-token
    /// mode, and it does not touch the provider or disk lists.
    /// </summary>
    private async Task<string> StoreCredentialAsync(SecretRequest request, CancellationToken ct)
    {
        if (!dropboxOAuth.DeveloperTokenEnabled)
            throw new InvalidOperationException("Ręczny access token jest dostępny wyłącznie w trybie developerskim.");
        // The "dropbox-" prefix without "oauth" separates these ids from OAuth ones.
        var id = "dropbox-" + Guid.NewGuid().ToString("N");
        await credentials.StoreAsync(
                id,
                DropboxStoredCredential.Developer(request.Token).Serialize(),
                ct)
            .ConfigureAwait(false);
        return id;
    }
}
