// Stands in for the Dropbox .NET SDK (Dropbox.Api.Files): the error unions carried by ApiException<T>.
// Only the cases the callers read are modelled; any other tag leaves every Is* false.
namespace Dropbox.Api.Files;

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
    private DeleteError(LookupError? lookup, WriteError? write)
    {
        AsPathLookup = lookup is null ? null : new(lookup);
        AsPathWrite = write is null ? null : new(write);
    }

    public bool IsPathLookup => AsPathLookup is not null;
    public UnionCase<LookupError>? AsPathLookup { get; }
    public bool IsPathWrite => AsPathWrite is not null;
    public UnionCase<WriteError>? AsPathWrite { get; }

    internal static DeleteError Lookup(string tag) => new(new LookupError(tag), null);

    internal static DeleteError Write(string tag) => new(null, new WriteError(tag));

    public override string ToString() => IsPathLookup ? "path_lookup/" + AsPathLookup!.Value : "path_write/" + AsPathWrite!.Value;
}

public sealed class UploadError
{
    private readonly string _tag;

    private UploadError(string tag, UploadWriteFailed? path)
    {
        _tag = tag;
        AsPath = path is null ? null : new(path);
    }

    public bool IsPath => AsPath is not null;
    public UnionCase<UploadWriteFailed>? AsPath { get; }

    internal static UploadError Path(string reason) => new("path/" + reason, new UploadWriteFailed(new WriteError(reason)));

    internal static UploadError ContentHashMismatch() => new("content_hash_mismatch", null);

    public override string ToString() => _tag;
}
