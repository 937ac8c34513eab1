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
    Failed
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
