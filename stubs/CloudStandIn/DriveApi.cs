// Stand-in for the Google Drive v3 calls the Google Drive code makes: files.list with the
// parent/name/mimeType/trashed queries, media download, multipart and media upload, delete,
// folder creation, files.copy and about. Not Google's code; written from BelviFen's calls.
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace BelviFen.CloudStandIn;

internal sealed partial class DriveApi(ItemStore store, TokenIssuer tokens)
{
    private const string FolderMime = "application/vnd.google-apps.folder";

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/drive/v3").AddEndpointFilter(Authorize);
        api.MapGet("/files", List);
        api.MapPost("/files", CreateFolderAsync);
        api.MapGet("/files/{id}", Download);
        api.MapDelete("/files/{id}", Delete);
        api.MapPost("/files/{id}/copy", CopyAsync);
        // The about reply is a fixed user and ignores the fields parameter, which Drive requires
        // for this call.
        api.MapGet("/about", () => Results.Json(new { user = new { displayName = "Stand-in User", emailAddress = "user@standin.invalid", permissionId = "standin-permission" } }));
        var upload = app.MapGroup("/upload/drive/v3").AddEndpointFilter(Authorize);
        upload.MapPost("/files", UploadMultipartAsync);
        upload.MapPatch("/files/{id}", UploadMediaAsync);
    }

    private async ValueTask<object?> Authorize(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        => tokens.IsAuthorized(context.HttpContext.Request) ? await next(context) : Error(401, "authError", "Invalid Credentials");

    /// <summary>
    /// Serves the queries the code sends: "'id' in parents", "name = 'x'", "mimeType='folder'" and
    /// "trashed=false" joined by "and"; there is no trash here, so every item is untrashed.
    /// </summary>
    private IResult List(HttpRequest request)
    {
        var q = request.Query["q"].ToString();
        var clauses = Clause().Matches(q);
        if (clauses.Sum(match => match.Length) != q.Length) return Error(400, "invalidQuery", "Invalid Value");
        string? parent = null, name = null, mime = null;
        foreach (Match clause in clauses)
        {
            if (clause.Groups["parent"].Success) parent = Unquote(clause.Groups["parent"].Value);
            if (clause.Groups["name"].Success) name = Unquote(clause.Groups["name"].Value);
            if (clause.Groups["mime"].Success) mime = Unquote(clause.Groups["mime"].Value);
        }
        // A query without a parent clause gets 400 in this stub, unlike Drive, which then lists
        // every file the caller can see.
        if (parent is null) return Error(400, "invalidQuery", "Only listings by parent are served.");
        var items = store.Children(parent == "root" ? store.RootId : parent)
            .Where(item => (name is null || item.Name == name) && (mime is null || Mime(item) == mime)).ToList();
        var size = int.TryParse(request.Query["pageSize"], out var s) ? Math.Clamp(s, 1, 1000) : 100;
        var offset = int.TryParse(request.Query["pageToken"], out var o) ? o : 0;
        var page = new Dictionary<string, object> { ["files"] = items.Skip(offset).Take(size).Select(Json).ToList() };
        if (offset + size < items.Count) page["nextPageToken"] = (offset + size).ToString();
        return Results.Json(page);
    }

    private IResult Download(string id, HttpRequest request)
    {
        if (store.Get(id) is not { IsFolder: false } item) return NotFound(id);
        // Without alt=media this stub answers 400, unlike Drive, which returns the file's
        // metadata.
        return request.Query["alt"] == "media" ? Results.Bytes(store.Read(item), "application/octet-stream") : Error(400, "badRequest", "Only alt=media is served.");
    }

    /// <summary>A permanent delete; a folder goes with everything below it.</summary>
    private IResult Delete(string id)
    {
        if (store.Get(id) is not { ParentId: not null } item) return NotFound(id);
        store.Delete(item); return Results.NoContent();
    }

    private async Task<IResult> CreateFolderAsync(HttpRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        // A create without the folder MIME type gets 400 here, unlike Drive, which creates a file
        // from that metadata with no content.
        if (!body.TryGetProperty("mimeType", out var m) || m.GetString() != FolderMime) return Error(400, "badRequest", "Only folders are created without content.");
        return Parent(body) is { } parent ? Results.Json(Json(store.CreateFolder(parent.Id, body.GetProperty("name").GetString()!))) : NotFound("parent");
    }

    private async Task<IResult> CopyAsync(string id, HttpRequest request)
    {
        if (store.Get(id) is not { IsFolder: false } source) return NotFound(id);
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        var name = body.TryGetProperty("name", out var n) ? n.GetString()! : source.Name;
        return Parent(body) is { } parent ? Results.Json(Json(store.Copy(source, parent.Id, name))) : NotFound("parent");
    }

    /// <summary>uploadType=multipart: a JSON part with name and parents, then the content.</summary>
    private async Task<IResult> UploadMultipartAsync(HttpRequest request)
    {
        // Only uploadType=multipart is accepted here, while Drive also takes media and resumable
        // uploads on this route.
        if (request.Query["uploadType"] != "multipart" || !MediaTypeHeaderValue.TryParse(request.ContentType, out var type) || type.MediaType != "multipart/related") return Error(400, "badRequest", "Expected a multipart/related upload.");
        var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).Value!, request.Body);
        // Each part is read before the next one, as moving on drains the current part.
        if (await reader.ReadNextSectionAsync() is not { } metadataSection) return Error(400, "badRequest", "Expected a metadata part.");
        var metadata = await JsonSerializer.DeserializeAsync<JsonElement>(metadataSection.Body);
        if (await reader.ReadNextSectionAsync() is not { } contentSection) return Error(400, "badRequest", "Expected a content part.");
        using var content = new MemoryStream();
        await contentSection.Body.CopyToAsync(content);
        return Parent(metadata) is { } parent ? Results.Json(Json(store.CreateFile(parent.Id, metadata.GetProperty("name").GetString()!, content.ToArray()))) : NotFound("parent");
    }

    /// <summary>uploadType=media: new content for an existing file, which keeps its id.</summary>
    private async Task<IResult> UploadMediaAsync(string id, HttpRequest request)
    {
        // This stub takes only uploadType=media for an update, while Drive also takes multipart
        // and resumable updates.
        if (request.Query["uploadType"] != "media") return Error(400, "badRequest", "Expected uploadType=media.");
        if (store.Get(id) is not { IsFolder: false } item) return NotFound(id);
        using var content = new MemoryStream();
        await request.Body.CopyToAsync(content);
        return Results.Json(Json(store.Replace(item, content.ToArray())));
    }

    /// <summary>The first of "parents" ("root" names the root), which must be a folder.</summary>
    private StoredItem? Parent(JsonElement metadata)
    {
        var id = metadata.TryGetProperty("parents", out var parents) && parents.GetArrayLength() > 0 ? parents[0].GetString()! : "root";
        return store.Get(id == "root" ? store.RootId : id) is { IsFolder: true } parent ? parent : null;
    }

    /// <summary>
    /// Every file reports application/octet-stream here, whatever MIME type was sent, unlike Drive,
    /// which keeps the given type or detects one.
    /// </summary>
    private static string Mime(StoredItem item) => item.IsFolder ? FolderMime : "application/octet-stream";

    /// <summary>Drive sends size and version as strings; folders carry neither size nor MD5.</summary>
    private static Dictionary<string, object> Json(StoredItem item)
    {
        var json = new Dictionary<string, object>
        {
            ["id"] = item.Id, ["name"] = item.Name, ["mimeType"] = Mime(item), ["version"] = item.Version.ToString(),
            ["modifiedTime"] = item.Modified.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            ["parents"] = item.ParentId is null ? Array.Empty<string>() : new[] { item.ParentId }
        };
        if (!item.IsFolder) { json["size"] = item.Size.ToString(); json["md5Checksum"] = item.Md5!; }
        return json;
    }

    private static string Unquote(string value) => Regex.Replace(value, @"\\(.)", "$1");
    private static IResult NotFound(string id) => Error(404, "notFound", "File not found: " + id + ".");
    private static IResult Error(int status, string reason, string message)
        => Results.Json(new { error = new { code = status, message, errors = new[] { new { reason, message } } } }, statusCode: status);

    [GeneratedRegex(@"\G\s*(?:'(?<parent>(?:[^'\\]|\\.)*)'\s+in\s+parents|name\s*=\s*'(?<name>(?:[^'\\]|\\.)*)'|mimeType\s*=\s*'(?<mime>(?:[^'\\]|\\.)*)'|trashed\s*=\s*false)\s*(?:and\s+|$)")]
    private static partial Regex Clause();
}
