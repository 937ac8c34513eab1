/*
 * Describes what a storage provider exposes: its identity, a set of capability flags, and service
 * objects for chunk storage, leasing, browsing, authentication, metrics and optional recovery
 * copying. Capabilities are checked as bit flags before exclusive read/write leasing is allowed.
 */
using System;
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Cloud;

public sealed record ProviderCapabilities(
    ProviderCapability Flags)
{
    /// <summary>
    /// Returns true only when every bit in capability is set in Flags; a combined value requires
    /// all of its flags, and passing no flags returns true.
    /// </summary>
    public bool Supports(ProviderCapability capability) => (Flags & capability) == capability;

    /// <summary>
    /// Checks the operation-level capabilities required for exclusive read/write.
    /// </summary>
    public void RequireSafeReadWriteLease()
    {
        var required = ProviderCapability.ConditionalCreate |
                       ProviderCapability.ConditionalUpdate |
                       ProviderCapability.RevisionMatch |
                       ProviderCapability.DeleteByVersion;

        // The exception reports both the required and the actual flags, so the missing ones can be
        // derived from it.
        if (!Supports(required))
        {
            throw new ProviderCapabilityException(
                "Provider nie zapewnia atomowych operacji wymaganych przez bezpieczny lease read/write.",
                required,
                Flags);
        }
    }
}

public interface ICloudProvider : IAsyncDisposable
{
    string ProviderId { get; }
    string DisplayName { get; }

    ProviderCapabilities Capabilities { get; }

    IChunkStore ObjectStore { get; }
    IRemoteLeaseManager LeaseManager { get; }
    IProviderBrowser Browser { get; }
    IProviderAuthentication Authentication { get; }
    IProviderMetrics Metrics { get; }
    /// <summary>
    /// This default implementation returns null, so providers without recovery copying need not
    /// implement this member.
    /// </summary>
    IProviderRecoveryCopy? RecoveryCopy => null;
}
