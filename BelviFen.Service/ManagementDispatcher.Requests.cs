/*
 * Declares the positional, immutable request records nested in ManagementDispatcher, each grouping
 * the values of one management call by disk, operation, credential or folder path.
 */
using System.Buffers.Binary;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using BelviFen.Core;
using BelviFen.Cloud;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using BelviFen.Target;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    public sealed record SecretRequest(string Token);
    public sealed record UpdateCredentialRequest(Guid DiskId, string Token);
    public sealed record CredentialRequest(string CredentialId);
    public sealed record FolderRequest(string CredentialId, string Path);
    /// <summary>
    /// Unlike FolderRequest, the target is split into a parent path and a separate name.
    /// </summary>
    public sealed record CreateFolderRequest(string CredentialId, string ParentPath, string Name);

    /// <summary>
    /// CredentialId is the only nullable member among these records, so an inspect request can be
    /// built without a credential.
    /// </summary>
    public sealed record InspectRequest(
        StorageProvider Provider,
        string Path,
        string? CredentialId);

    public sealed record DiskIdRequest(Guid DiskId);
    public sealed record OperationIdRequest(Guid OperationId);
    /// <summary>
    /// Adds a boolean flag beside the disk identifier that DiskIdRequest carries alone.
    /// </summary>
    public sealed record UnmountRequest(Guid DiskId, bool DisconnectAnyway);
}
