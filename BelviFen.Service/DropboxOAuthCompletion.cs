/*
 * Bundles a Dropbox OAuth result with whether a custom app key is used.
 */
using BelviFen.Storage.Dropbox;

namespace BelviFen.Service;

public sealed record DropboxOAuthCompletion(
    DropboxOAuthResult Authentication, bool UseCustomApp, string CustomAppKey);
