/*
 * Declares five enums for chunk integrity, protection status, scan modes, local recovery states
 * and remote write modes, each member with an explicit number.
 */
namespace BelviFen.Storage.Chunk;

public enum IntegrityChunkState
{
    Unknown = 0,
    Valid = 1,
    Dirty = 2,
    Verifying = 3,
    Corrupted = 4,
    MissingUnexpectedly = 5,
    Conflict = 6
}

public enum IntegrityProtectionState
{
    /// <summary>
    /// A zero default makes an unset IntegrityProtectionState read as NotInitialized, whereas an
    /// unset IntegrityChunkState reads as Unknown.
    /// </summary>
    NotInitialized = 0,
    Active = 1,
    Error = 2,
    Unknown = 3
}

public enum IntegrityScanMode { Quick = 0, Full = 1, Initialize = 2 }
public enum LocalRecoveryChunkState
{
    Missing = 0,
    CleanValid = 1,
    CleanCorrupted = 2,
    DirtyValid = 3,
    DirtyCorrupted = 4
}
public enum RemoteWriteMode
{
    Replace = 0,
    CreateIfAbsent = 1,
    UpdateIfVersionMatches = 2
}
