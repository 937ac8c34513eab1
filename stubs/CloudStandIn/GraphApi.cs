// Stand-in for the Microsoft Graph v1.0 calls the OneDrive code makes: me, me/drive, drive root,
// children (paged), items by id or by path (":/path" and ":/path:/content"), upload, download,
// delete, folder creation with conflictBehavior=fail, and item copy answered with a monitor URL.
// Not Microsoft's code; written from BelviFen's calls.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BelviFen.CloudStandIn;

/// <summary>
/// Answers each Graph call behind a bearer check by splitting the item path into an anchor id, an
/// optional relative path and an action, then acting on the item store at once. Unlike Graph, an
/// item here carries only id, name, size, eTag and modification time, with an empty file or folder
/// facet.
/// </summary>
internal sealed class GraphApi(ItemStore store, TokenIssuer tokens, string driveId)
{
    /// <summary>Finished copies by monitor id; kept in memory, so a restart expires them.</summary>
    private readonly Dictionary<string, string> _monitors = new();
    // Each name check and the create that follows it are one step, so a name is never taken twice.
    private readonly object _names = new();

    public void Map(WebApplication app)
    {
        app.MapGroup("/graph/v1.0").AddEndpointFilter(async (context, next) =>
            tokens.IsAuthorized(context.HttpContext.Request) ? await next(context) : Error(401, "InvalidAuthenticationToken", "Access token is missing or invalid."))
            .Map("/{**rest}", new Func<HttpContext, Task<IResult>>(HandleAsync));
        // The monitor is pre-authenticated by its URL, as the code polls it without a token.
        app.MapGet("/graph/monitor/{id}", (string id) =>
        {
            lock (_monitors)
                return _monitors.TryGetValue(id, out var resourceId)
                    ? Results.Json(new { status = "completed", percentageComplete = 100.0, resourceId })
                    : Error(404, "itemNotFound", "Monitor not found.");
        });
    }

    private async Task<IResult> HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var path = request.Path.Value!["/graph/v1.0/".Length..];
        var method = request.Method;
        // Gives one fixed user for any accepted token, whereas Graph returns the profile of the
        // account the token was issued to.
        if (method == "GET" && path == "me") return Results.Json(new { id = "standin-user", displayName = "Stand-in User", userPrincipalName = "user@standin.invalid" });
        // Returns only id and driveType, whereas a Graph drive also carries owner and quota.
        if (method == "GET" && path == "me/drive") return Results.Json(new { id = driveId, driveType = "personal" });
        var drive = $"drives/{driveId}/";
        if (!path.StartsWith(drive, StringComparison.OrdinalIgnoreCase)) return NotFound();
        path = path[drive.Length..];
        if (method == "GET" && path == "root") return Results.Json(Json(store.Get(store.RootId)!));
        if (!path.StartsWith("items/", StringComparison.Ordinal)) return NotFound();
        path = path["items/".Length..];
        // Addressing: {id}, {id}/children, {id}/copy, {id}:/{path} and {id}:/{path}:/content.
        string id, action = "";
        string? itemPath = null;
        var colon = path.IndexOf(":/", StringComparison.Ordinal);
        if (colon >= 0)
        {
            id = path[..colon]; itemPath = path[(colon + 2)..];
            if (itemPath.EndsWith(":/content", StringComparison.Ordinal)) { itemPath = itemPath[..^":/content".Length]; action = "content"; }
        }
        else { var slash = path.IndexOf('/'); id = slash < 0 ? path : path[..slash]; action = slash < 0 ? "" : path[(slash + 1)..]; }
        var anchor = store.Get(id);
        if (anchor is null) return NotFound();
        if (method == "PUT" && action == "content" && itemPath is not null) return await UploadAsync(request, anchor, itemPath);
        var item = itemPath is null ? anchor : Resolve(anchor, itemPath);
        if (item is null) return NotFound();
        return (method, action) switch
        {
            ("GET", "") => Results.Json(Json(item)),
            ("DELETE", "") => Deleted(item),
            ("GET", "content") when !item.IsFolder => Results.Bytes(store.Read(item), "application/octet-stream"),
            ("GET", "children") when item.IsFolder => Children(request, item),
            ("POST", "children") when item.IsFolder => await CreateFolderAsync(request, item),
            ("POST", "copy") => await CopyAsync(request, item),
            _ => Error(400, "invalidRequest", "Unsupported call.")
        };
    }

    private IResult Deleted(StoredItem item) { if (item.ParentId is null) return Error(403, "accessDenied", "The root cannot be deleted."); store.Delete(item); return Results.NoContent(); }

    /// <summary>Pages of $top items; the next link carries the offset as $skiptoken.</summary>
    private IResult Children(HttpRequest request, StoredItem folder)
    {
        var top = int.TryParse(request.Query["$top"], out var t) && t > 0 ? t : 200;
        var skip = int.TryParse(request.Query["$skiptoken"], out var s) ? s : 0;
        var children = store.Children(folder.Id);
        var page = new Dictionary<string, object> { ["value"] = children.Skip(skip).Take(top).Select(Json).ToList() };
        if (skip + top < children.Count) page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}?$top={top}&$skiptoken={skip + top}";
        return Results.Json(page);
    }

    /// <summary>Simple upload by path: the parent folder must exist; an existing file is replaced.</summary>
    private async Task<IResult> UploadAsync(HttpRequest request, StoredItem anchor, string itemPath)
    {
        var slash = itemPath.LastIndexOf('/');
        var parent = slash < 0 ? anchor : Resolve(anchor, itemPath[..slash]);
        var name = itemPath[(slash + 1)..];
        if (parent is null || !parent.IsFolder || name.Length == 0) return NotFound();
        using var body = new MemoryStream();
        // Buffers the whole body with no size cap, whereas Graph refuses simple uploads above a
        // fixed size.
        await request.Body.CopyToAsync(body);
        lock (_names)
        {
            var existing = Child(parent, name);
            if (existing is { IsFolder: true }) return Error(409, "nameAlreadyExists", "A folder has this name.");
            return existing is null
                ? Results.Json(Json(store.CreateFile(parent.Id, name, body.ToArray())), statusCode: 201)
                : Results.Json(Json(store.Replace(existing, body.ToArray())));
        }
    }

    private async Task<IResult> CreateFolderAsync(HttpRequest request, StoredItem parent)
    {
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        var name = body.TryGetProperty("name", out var n) ? n.GetString() : null;
        if (string.IsNullOrWhiteSpace(name) || !body.TryGetProperty("folder", out _)) return Error(400, "invalidRequest", "A folder needs a name and a folder facet.");
        // Only "fail" is asked for; an existing name is then a conflict.
        lock (_names)
        {
            if (Child(parent, name) is not null) return Error(409, "nameAlreadyExists", "An item with this name already exists.");
            return Results.Json(Json(store.CreateFolder(parent.Id, name)), statusCode: 201);
        }
    }

    /// <summary>The copy runs at once; its monitor then reports it completed.</summary>
    private async Task<IResult> CopyAsync(HttpRequest request, StoredItem source)
    {
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        var parentId = body.GetProperty("parentReference").GetProperty("id").GetString()!;
        var parent = store.Get(parentId);
        var name = body.TryGetProperty("name", out var n) ? n.GetString()! : source.Name;
        if (parent is not { IsFolder: true }) return NotFound();
        StoredItem copy;
        lock (_names)
        {
            if (Child(parent, name) is not null) return Error(409, "nameAlreadyExists", "An item with this name already exists.");
            copy = store.Copy(source, parent.Id, name);
        }
        var monitorId = Guid.NewGuid().ToString("N");
        lock (_monitors) _monitors[monitorId] = copy.Id;
        return Results.Accepted($"{request.Scheme}://{request.Host}{request.PathBase}/graph/monitor/{monitorId}");
    }

    private StoredItem? Resolve(StoredItem folder, string path)
    {
        StoredItem? current = folder;
        foreach (var name in path.Split('/'))
        {
            if (current is not { IsFolder: true }) return null;
            current = Child(current, name);
        }
        return current;
    }

    /// <summary>OneDrive names are unique in a folder regardless of case.</summary>
    private StoredItem? Child(StoredItem folder, string name) => store.Children(folder.Id).FirstOrDefault(child => child.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private Dictionary<string, object> Json(StoredItem item)
    {
        var json = new Dictionary<string, object>
        {
            ["id"] = item.Id, ["name"] = item.Name, ["size"] = item.Size, ["eTag"] = $"\"{{{item.Id}}},{item.Version}\"",
            ["lastModifiedDateTime"] = item.Modified,
            [item.IsFolder ? "folder" : "file"] = new { }
        };
        return json;
    }

    private static IResult NotFound() => Error(404, "itemNotFound", "The resource could not be found.");
    private static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
}
