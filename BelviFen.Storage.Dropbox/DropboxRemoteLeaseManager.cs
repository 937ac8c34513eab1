/*
 * A Dropbox lease manager that passes its chunk store, options, optional log and time provider
 * unchanged to the revision-based base.
 */
using BelviFen.Leasing;

namespace BelviFen.Storage.Dropbox;

public sealed class DropboxRemoteLeaseManager : RevisionedRemoteLeaseManager
{
    public DropboxRemoteLeaseManager(
        DropboxChunkStore store,
        RemoteLeaseOptions options,
        Action<string>? log = null,
        TimeProvider? timeProvider = null)
        : base(store, options, log, timeProvider) { }
}
