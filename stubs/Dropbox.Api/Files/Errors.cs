// Stands in for the Dropbox .NET SDK (Dropbox.Api.Files): the error unions carried by ApiException<T>.
// Only the cases the callers read are modelled; any other tag leaves every Is* false.
namespace Dropbox.Api.Files;

/// <summary>
/// Each error union below wraps its case payload in UnionCase, whose Value carries the inner
/// LookupError, WriteError or UploadWriteFailed that callers inspect.
/// </summary>
public sealed class UnionCase<T>(T value)
{
    public T Value { get; } = value;
}

/// <summary>Tags: not_found, not_file, not_folder.</summary>
public sealed class LookupError(string tag)
{
    public bool IsNotFound => tag == "not_found";

    public override string ToString() => tag;
}

/// <summary>Tags: conflict, malformed_path.</summary>
public sealed class WriteError(string tag)
{
    public bool IsConflict => tag == "conflict";

    public override string ToString() => tag;
}

public sealed class UploadWriteFailed(WriteError reason)
{
    public WriteError Reason { get; } = reason;
}

public sealed class GetMetadataError(LookupError path)
{
    public bool IsPath => true;
    public UnionCase<LookupError> AsPath { get; } = new(path);

    public override string ToString() => "path/" + path;
}

public sealed class DownloadError(LookupError path)
{
    /// <summary>
    /// IsPath is fixed to true in this stub, while in the SDK a DownloadError can also be another
    /// case, such as unsupported_file, and then IsPath is false.
    /// </summary>
    public bool IsPath => true;
    public UnionCase<LookupError> AsPath { get; } = new(path);

    public override string ToString() => "path/" + path;
}

public sealed class ListFolderError(LookupError path)
{
    public bool IsPath => true;
    public UnionCase<LookupError> AsPath { get; } = new(path);

    public override string ToString() => "path/" + path;
}

public sealed class ListRevisionsError(LookupError path)
{
    public override string ToString() => "path/" + path;
}

public sealed class CreateFolderError(WriteError path)
{
    public bool IsPath => true;
    public UnionCase<WriteError> AsPath { get; } = new(path);

    public override string ToString() => "path/" + path;
}

public sealed class DeleteError
{
    private readonly UnionCase<LookupError>? _pathLookup;
    private readonly UnionCase<WriteError>? _pathWrite;

    private DeleteError(LookupError? lookup, WriteError? write)
    {
        _pathLookup = lookup is null ? null : new(lookup);
        _pathWrite = write is null ? null : new(write);
    }

    public bool IsPathLookup => _pathLookup is not null;
    public UnionCase<LookupError> AsPathLookup => _pathLookup ?? throw new InvalidOperationException("DeleteError is not path_lookup.");
    public bool IsPathWrite => _pathWrite is not null;
    public UnionCase<WriteError> AsPathWrite => _pathWrite ?? throw new InvalidOperationException("DeleteError is not path_write.");

    internal static DeleteError Lookup(string tag) => new(new LookupError(tag), null);

    internal static DeleteError Write(string tag) => new(null, new WriteError(tag));

    public override string ToString() => IsPathLookup ? "path_lookup/" + AsPathLookup.Value : "path_write/" + AsPathWrite.Value;
}

public sealed class UploadError(UploadWriteFailed path)
{
    public bool IsPath => true;
    public UnionCase<UploadWriteFailed> AsPath { get; } = new(path);

    internal static UploadError Path(string reason) => new(new UploadWriteFailed(new WriteError(reason)));

    public override string ToString() => "path/" + path.Reason;
}
