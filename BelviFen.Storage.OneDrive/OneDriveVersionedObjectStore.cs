/*
 * Stores and reads byte objects in a OneDrive folder over Microsoft Graph, addressing each object
 * by a slash-separated key relative to a fixed root folder. Reads stat the item before downloading
 * it and check the downloaded length against the stat size. Writes create any missing parent
 * folders one level at a time, then upload the whole body in a single PUT. Listing walks the
 * folder tree breadth-first from the root or a prefix folder. The HTTP client, Graph client and
 * metrics are shared by every call on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.OneDrive;

public sealed class OneDriveVersionedObjectStore : IVersionedObjectStore
{
    private readonly HttpClient _http;
    private readonly OneDriveGraphClient _graph;
    /// <summary>
    /// Root folder location; every key path and the drive-id check are built from its drive and
    /// item ids.
    /// </summary>
    private readonly OneDriveLocation _root;
    private readonly OneDriveMetrics _metrics;
    /// <summary>
    /// Takes the expected drive id from the credential, so a root folder on another drive is
    /// rejected.
    /// </summary>
    public OneDriveVersionedObjectStore(OneDriveStoredCredential credential, string rootOpaqueId, Action<string>? log=null, HttpClient? httpClient=null, Func<OneDriveStoredCredential,CancellationToken,ValueTask>? persistCredential=null)
        : this(rootOpaqueId, new OneDriveAccessTokenProvider(credential, persistCredential).GetAsync, credential.DriveId, log, httpClient) { }
    /// <summary>
    /// The root id is parsed before the drive check, and the drive ids are compared ordinally. A
    /// mismatch throws InvalidDataException.
    /// </summary>
    public OneDriveVersionedObjectStore(string rootOpaqueId, Func<CancellationToken,ValueTask<string>> accessToken, string expectedDriveId, Action<string>? log=null, HttpClient? httpClient=null)
    { _http=httpClient??new HttpClient{Timeout=TimeSpan.FromSeconds(100)}; _metrics=new(); _graph=new(_http,accessToken,_metrics,log); _root=OneDriveLocation.Parse(rootOpaqueId); if(!string.Equals(_root.DriveId,expectedDriveId,StringComparison.Ordinal)) throw new InvalidDataException("Wybrany folder nie należy do połączonego konta OneDrive."); }
    public OneDriveMetrics Metrics=>_metrics;
    /// <summary>
    /// Only ChunkNotFoundException means absent; any other failure from StatAsync propagates.
    /// </summary>
    public async ValueTask<bool> ExistsAsync(string key, CancellationToken cancellationToken=default){try{await StatAsync(key,cancellationToken).ConfigureAwait(false);return true;}catch(ChunkNotFoundException){return false;}}
    public async ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken=default)=>(await ReadObjectAsync(key,cancellationToken).ConfigureAwait(false)).Data;
    public async ValueTask<RemoteObject> ReadObjectAsync(string key, CancellationToken cancellationToken=default)
    {
        // The stat comes first so its size can be checked against the body. If the item changes
        // between the two requests, the length check can fail.
        key=OneDriveGraphClient.NormalizeKey(key); var info=await StatAsync(key,cancellationToken).ConfigureAwait(false);
        using var request=new HttpRequestMessage(HttpMethod.Get,OneDriveGraphClient.GraphUri(ItemByPath(key)+":/content"));
        // Metrics count bytes read only after the status and length checks pass.
        var (response,_)=await _graph.SendAsync(request,"GET "+key,cancellationToken).ConfigureAwait(false); using(response)
        { await _graph.EnsureSuccessAsync(response,key,cancellationToken).ConfigureAwait(false); var bytes=await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false); if(bytes.Length!=info.Length) throw new ChunkStoreIntegrityException($"OneDrive GET '{key}' zwrócił {bytes.Length} B zamiast {info.Length} B."); _metrics.Read(bytes.Length); return new RemoteObject(bytes,info); }
    }
    /// <summary>
    /// The $select limits the item JSON to the fields ToInfo reads, plus the name and file facet.
    /// </summary>
    public async ValueTask<RemoteObjectInfo> StatAsync(string key, CancellationToken cancellationToken=default)
    { key=OneDriveGraphClient.NormalizeKey(key); var item=await _graph.GetJsonAsync(ItemByPath(key)+"?$select=id,name,size,eTag,lastModifiedDateTime,file",key,cancellationToken).ConfigureAwait(false); return ToInfo(key,item); }
    public async ValueTask WriteAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken=default)=>await WriteObjectAsync(key,data,RemoteWriteCondition.Replace,cancellationToken).ConfigureAwait(false);
    public async ValueTask<RemoteObjectInfo> WriteObjectAsync(string key, ReadOnlyMemory<byte> data, RemoteWriteCondition condition, CancellationToken cancellationToken=default)
    {
        // Only the Replace mode is accepted; any other write condition throws
        // NotSupportedException before any request is sent.
        key=OneDriveGraphClient.NormalizeKey(key); if(condition.Mode!=RemoteWriteMode.Replace) throw new NotSupportedException("OneDrive Personal nie zapewnił stabilnej atomowości CAS w live spike; conditional write jest wyłączony.");
        // Parent folders must exist first because the PUT targets a path under the root. For
        // "a/b/c.bin", folders a and b are created.
        await EnsureParentFoldersAsync(key,cancellationToken).ConfigureAwait(false);
        // The whole body is copied into one array and sent as a single request, with no upload
        // session.
        using var request=new HttpRequestMessage(HttpMethod.Put,OneDriveGraphClient.GraphUri(ItemByPath(key)+":/content")){Content=new ByteArrayContent(data.ToArray())};
        request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        var (response,_)=await _graph.SendAsync(request,$"PUT {key} size={data.Length}",cancellationToken).ConfigureAwait(false); using(response)
        { await _graph.EnsureSuccessAsync(response,key,cancellationToken).ConfigureAwait(false); var item=await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false); _metrics.Write(data.Length); return ToInfo(key,item); }
    }
    public async ValueTask DeleteAsync(string key, CancellationToken cancellationToken=default)=>await DeleteObjectAsync(key,RemoteDeleteCondition.Unconditional,cancellationToken).ConfigureAwait(false);
    /// <summary>
    /// Any non-blank expected version token throws NotSupportedException, so only unconditional
    /// deletes reach Graph.
    /// </summary>
    public async ValueTask DeleteObjectAsync(string key, RemoteDeleteCondition condition, CancellationToken cancellationToken=default)
    { key=OneDriveGraphClient.NormalizeKey(key); if(!string.IsNullOrWhiteSpace(condition.ExpectedVersionToken)) throw new NotSupportedException("Conditional delete jest wyłączony dla OneDrive Personal."); using var request=new HttpRequestMessage(HttpMethod.Delete,OneDriveGraphClient.GraphUri(ItemByPath(key))); var (response,_)=await _graph.SendAsync(request,"DELETE "+key,cancellationToken).ConfigureAwait(false); using(response) await _graph.EnsureSuccessAsync(response,key,cancellationToken).ConfigureAwait(false); }
    public async IAsyncEnumerable<string> ListAsync(string? prefix="", [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken=default)
    {
        // Null, empty or whitespace prefixes list the whole tree from the root.
        var normalized=string.IsNullOrWhiteSpace(prefix)?string.Empty:OneDriveGraphClient.NormalizeKey(prefix);
        var start=_root.ItemId;
        // A prefix that is missing or names a file yields nothing rather than throwing.
        if(normalized.Length>0){ try{ var item=await _graph.GetJsonAsync(ItemByPath(normalized)+"?$select=id,folder",normalized,cancellationToken).ConfigureAwait(false); if(!item.TryGetProperty("folder",out _)) yield break; start=item.GetProperty("id").GetString()!; } catch(ChunkNotFoundException){ yield break; } }
        var queue=new Queue<(string Id,string Key)>(); queue.Enqueue((start,normalized));
        // Child keys are built from the parent key, so under prefix "a", file "c" in subfolder "b"
        // is yielded as "a/b/c". Folders are queued and are never yielded themselves.
        while(queue.Count>0){ var current=queue.Dequeue(); await foreach(var child in _graph.EnumerateChildrenAsync(_root.DriveId,current.Id,cancellationToken).ConfigureAwait(false)){ var name=child.GetProperty("name").GetString()!; var childKey=string.IsNullOrEmpty(current.Key)?name:current.Key+"/"+name; if(child.TryGetProperty("folder",out _)) queue.Enqueue((child.GetProperty("id").GetString()!,childKey)); else yield return childKey; } }
    }
    /// <summary>
    /// Walks the key's folder segments from the root, resolving each one to an item id that becomes
    /// the next parent.
    /// </summary>
    private async Task EnsureParentFoldersAsync(string key,CancellationToken ct)
    {
        // The last segment is the file name, so the loop stops one short of it.
        var segments=key.Split('/'); var parentId=_root.ItemId;
        for(var index=0;index<segments.Length-1;index++)
        {
            // Each lookup is by child name under the current parent id, not by the full path.
            var name=segments[index]; var childByName="drives/"+OneDriveGraphClient.Escape(_root.DriveId)+"/items/"+OneDriveGraphClient.Escape(parentId)+":/"+Uri.EscapeDataString(name)+"?$select=id,folder";
            // An existing non-folder with that name stops the write with an exception flagged
            // false. A found folder skips creation.
            try{ var existing=await _graph.GetJsonAsync(childByName,name,ct).ConfigureAwait(false); if(!existing.TryGetProperty("folder",out _)) throw new ChunkStoreApiException("'"+name+"' istnieje w OneDrive, ale nie jest folderem.",false); parentId=existing.GetProperty("id").GetString()!; continue; }
            catch(ChunkNotFoundException){}
            // The conflictBehavior "fail" setting makes a concurrent creation surface as 409
            // instead of a renamed duplicate folder.
            using var request=new HttpRequestMessage(HttpMethod.Post,OneDriveGraphClient.GraphUri($"drives/{OneDriveGraphClient.Escape(_root.DriveId)}/items/{OneDriveGraphClient.Escape(parentId)}/children")); request.Content=JsonContent.Create(new Dictionary<string,object>{["name"]=name,["folder"]=new Dictionary<string,object>(),["@microsoft.graph.conflictBehavior"]="fail"});
            // On 409 the folder is re-read by name and its id reused, so two writers racing to
            // create the same folder both continue.
            var (response,_)=await _graph.SendAsync(request,"MKDIR "+name,ct).ConfigureAwait(false); using(response) { if(response.StatusCode==HttpStatusCode.Conflict){ var existing=await _graph.GetJsonAsync(childByName,name,ct).ConfigureAwait(false); parentId=existing.GetProperty("id").GetString()!; continue; } await _graph.EnsureSuccessAsync(response,name,ct).ConfigureAwait(false); var created=await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false); parentId=created.GetProperty("id").GetString()!; }
        }
    }
    /// <summary>
    /// For key "x/y.bin", this builds "drives/{drive}/items/{root}:/x/y.bin" with ids and path
    /// escaped.
    /// </summary>
    private string ItemByPath(string key)=>"drives/"+OneDriveGraphClient.Escape(_root.DriveId)+"/items/"+OneDriveGraphClient.Escape(_root.ItemId)+":/"+OneDriveGraphClient.EscapePath(key);
    /// <summary>
    /// A missing size becomes 0, and a missing or null eTag falls back to the item id as the
    /// version token. The modified time is null when absent or unparsable.
    /// </summary>
    private static RemoteObjectInfo ToInfo(string key,JsonElement item) { var size=item.TryGetProperty("size",out var s)?s.GetInt64():0; var etag=item.TryGetProperty("eTag",out var e)?(e.GetString()??item.GetProperty("id").GetString())!:item.GetProperty("id").GetString()!; var modified=item.TryGetProperty("lastModifiedDateTime",out var m)&&m.TryGetDateTimeOffset(out var mod)?(DateTimeOffset?)mod:null; return new RemoteObjectInfo(key,size,etag,null,modified); }
    /// <summary>
    /// Disposes the HttpClient whether it was passed in or created by the constructor.
    /// </summary>
    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }
}
