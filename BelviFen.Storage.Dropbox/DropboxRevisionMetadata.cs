/*
 * Carries one file revision's identifier, server modification time, size and restorable flag.
 */
namespace BelviFen.Storage.Dropbox;

internal sealed record DropboxRevisionMetadata(
    string Revision,
    DateTimeOffset ServerModifiedUtc,
    long Size,
    bool IsRestorable);
