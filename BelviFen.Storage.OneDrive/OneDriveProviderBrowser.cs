/*
 * Lists and creates folders on the credential's own drive through Graph. Opaque ids are parsed
 * into a drive and item pair. A blank parent id means the drive root, which RootAsync looks up on
 * every call. EnsureDrive rejects locations on any other drive before a request is sent. Results
 * carry opaque ids built from the drive id and the returned item id.
 */
using BelviFen.Cloud;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelviFen.Storage.OneDrive;

public sealed class OneDriveProviderBrowser:IProviderBrowser,IAsyncDisposable
{
    private readonly OneDriveStoredCredential _credential;
    private readonly HttpClient _http;
    private readonly OneDriveGraphClient _graph;
    public OneDriveProviderBrowser(OneDriveStoredCredential credential,HttpClient? httpClient=null,Action<string>? log=null,Func<OneDriveStoredCredential,CancellationToken,ValueTask>? persistCredential=null)
    {
        // The token provider receives the optional persist callback, so rotated refresh tokens
        // from browsing can be saved.
        _credential=credential;_http=httpClient??new HttpClient{Timeout=TimeSpan.FromSeconds(60)};var tokens=new OneDriveAccessTokenProvider(credential,persistCredential);
        _graph=new OneDriveGraphClient(_http,tokens.GetAsync,new OneDriveMetrics(),log);
    }

    public async ValueTask<IReadOnlyList<ProviderFolder>> ListFoldersAsync(string? opaqueParentId,CancellationToken cancellationToken=default)
    {
        // Whitespace-only counts as blank, and the root lookup costs one extra Graph request.
        var parent=string.IsNullOrWhiteSpace(opaqueParentId)?await RootAsync(cancellationToken).ConfigureAwait(false):OneDriveLocation.Parse(opaqueParentId);
        EnsureDrive(parent);
        var result=new List<ProviderFolder>();
        await foreach(var item in _graph.EnumerateChildrenAsync(parent.DriveId,parent.ItemId,cancellationToken).ConfigureAwait(false))
        {
            // Items without a folder facet, such as files, are skipped.
            if(!item.TryGetProperty("folder",out _))continue;
            var id=item.GetProperty("id").GetString()!;var name=item.GetProperty("name").GetString()!;
            result.Add(new ProviderFolder(OneDriveLocation.Create(parent.DriveId,id).OpaqueId,name,name,parent.OpaqueId));
        }
        // Ordering ignores case ordinally, so "alpha", "Beta", "gamma" stay in that order.
        return result.OrderBy(m=>m.Name,StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public async ValueTask<ProviderFolder> CreateFolderAsync(string? opaqueParentId,string name,CancellationToken cancellationToken=default)
    {
        // Checks run on the untrimmed name for slashes and on the trimmed name for dot segments,
        // so " .. " and "a/b" are rejected, while " docs " is sent as "docs".
        if(string.IsNullOrWhiteSpace(name)||name.IndexOfAny(['/','\\'])>=0||name.Trim()=="."||name.Trim()=="..")throw new ArgumentException("Nieprawidłowa nazwa folderu.",nameof(name));
        var parent=string.IsNullOrWhiteSpace(opaqueParentId)?await RootAsync(cancellationToken).ConfigureAwait(false):OneDriveLocation.Parse(opaqueParentId);
        EnsureDrive(parent);
        using var request=new HttpRequestMessage(HttpMethod.Post,OneDriveGraphClient.GraphUri($"drives/{OneDriveGraphClient.Escape(parent.DriveId)}/items/{OneDriveGraphClient.Escape(parent.ItemId)}/children"))
        {
            Content=JsonContent.Create(new Dictionary<string,object?>{["name"]=name.Trim(),["folder"]=new Dictionary<string,object?>(),["@microsoft.graph.conflictBehavior"]="fail"})
        };
        var (response,_)=await _graph.SendAsync(request,"MKDIR "+name.Trim(),cancellationToken).ConfigureAwait(false);
        // SendAsync returns the response in a tuple, so it is disposed here explicitly.
        using(response)
        {
            await _graph.EnsureSuccessAsync(response,name,cancellationToken).ConfigureAwait(false);
            var item=await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
            var id=item.GetProperty("id").GetString()!;return new ProviderFolder(OneDriveLocation.Create(parent.DriveId,id).OpaqueId,name.Trim(),name.Trim(),parent.OpaqueId);
        }
    }

    public async ValueTask<OneDriveLocation> RootAsync(CancellationToken cancellationToken=default)
    {
        var item=await _graph.GetJsonAsync("drives/"+OneDriveGraphClient.Escape(_credential.DriveId)+"/root?$select=id","root",cancellationToken).ConfigureAwait(false);
        // The root's opaque id combines the configured drive id with the item id that Graph
        // returns.
        return OneDriveLocation.Create(_credential.DriveId,item.GetProperty("id").GetString());
    }
    /// <summary>
    /// Drive ids are compared ordinally, so ids that differ only in case are treated as different
    /// drives.
    /// </summary>
    private void EnsureDrive(OneDriveLocation location){if(!string.Equals(location.DriveId,_credential.DriveId,StringComparison.Ordinal))throw new InvalidOperationException("Folder należy do innego konta OneDrive.");}
    /// <summary>
    /// This also disposes an HTTP client supplied by the caller.
    /// </summary>
    public ValueTask DisposeAsync(){_http.Dispose();return ValueTask.CompletedTask;}
}
