namespace BelviFen.Recovery;

/// <summary>
/// Stages of a fork transaction; Failed can follow any stage.
/// </summary>
public enum RecoveryForkTransactionState
{
    Planned,
    DestinationPending,
    Copying,
    SourceValidated,
    DestinationVerified,
    Ready,
    Failed,
    // Progress-only states reported by the provider operations. The copy stages rank below the
    // verification stages, so a single >= comparison tells verification progress apart.
    CopyingInProvider = 7,
    SnapshottingSource = 8,
    Verifying = 9,
    VerifyingCopy = 10
}

public enum RecoveryProblemKind
{
    RepairableCleanCache,
    RepairableRemoteCopy,
    RepairableProviderRevision,
    MissingUnrecoverable,
    CorruptedUnrecoverable,
    MetadataConflict,
    RevisionConflict,
    DirtyLocalCorruption
}

public enum RepairSourceKind
{
    VerifiedLocalClean,
    VerifiedRemote,
    ProviderRevision,
    None
}

/// <summary>
/// Stages of a repair: the target is written, read back and checked, then completed.
/// </summary>
public enum RepairTransactionState
{
    Planned,
    InProgress,
    TargetWritten,
    ReadBackVerified,
    Completed,
    Failed
}
