// Stand-in for the storage behind Microsoft OneDrive (Graph) and Google Drive (Drive v3): one
// drive's folders and files, kept in a folder of its own (index.json plus content/<id>), with
// sizes, versions, MD5 and modified times. Not the vendors' code; written from BelviFen's calls.
using System.Security.Cryptography;
using System.Text.Json;

namespace BelviFen.CloudStandIn;

internal sealed class StoredItem
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public string? ParentId { get; set; }
    public bool IsFolder { get; init; }
    public long Size { get; set; }
    public long Version { get; set; } = 1;
    public string? Md5 { get; set; }
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Every call runs under one lock and every change rewrites the index through a temp file, so the
/// folder always holds a whole index.
/// </summary>
internal sealed class ItemStore
{
    private readonly string _folder;
    private readonly string _idPrefix;
    private readonly Dictionary<string, StoredItem> _items;
    private readonly object _gate = new();

    public ItemStore(string folder, string idPrefix)
    {
        _folder = folder; _idPrefix = idPrefix;
        Directory.CreateDirectory(Path.Combine(folder, "content"));
        var index = Path.Combine(folder, "index.json");
        _items = System.IO.File.Exists(index)
            ? JsonSerializer.Deserialize<List<StoredItem>>(System.IO.File.ReadAllText(index))!.ToDictionary(item => item.Id)
            : new Dictionary<string, StoredItem>();
        RootId = _items.Values.SingleOrDefault(item => item.ParentId is null)?.Id ?? Add(new StoredItem { Id = NewId(), Name = "root", IsFolder = true }).Id;
    }

    public string RootId { get; }

    public StoredItem? Get(string id) { lock (_gate) return _items.GetValueOrDefault(id); }

    /// <summary>Children ordered by name, then id, so paging is stable between calls.</summary>
    public List<StoredItem> Children(string parentId)
    { lock (_gate) return _items.Values.Where(item => item.ParentId == parentId).OrderBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal).ToList(); }

    public StoredItem CreateFolder(string parentId, string name)
    { lock (_gate) return Add(new StoredItem { Id = NewId(), Name = name, ParentId = parentId, IsFolder = true }); }

    public StoredItem CreateFile(string parentId, string name, byte[] data)
    {
        lock (_gate)
        {
            var item = new StoredItem { Id = NewId(), Name = name, ParentId = parentId };
            WriteContent(item, data);
            return Add(item);
        }
    }

    /// <summary>Replacing content keeps the id and raises the version by one.</summary>
    public StoredItem Replace(StoredItem item, byte[] data)
    {
        lock (_gate)
        {
            WriteContent(item, data);
            item.Version++; item.Modified = DateTimeOffset.UtcNow;
            SaveIndex(); return item;
        }
    }

    public byte[] Read(StoredItem item) { lock (_gate) return System.IO.File.ReadAllBytes(ContentPath(item.Id)); }

    /// <summary>Deletes an item and, for a folder, everything below it.</summary>
    public void Delete(StoredItem item)
    {
        lock (_gate)
        {
            foreach (var gone in Subtree(item)) { _items.Remove(gone.Id); System.IO.File.Delete(ContentPath(gone.Id)); }
            SaveIndex();
        }
    }

    /// <summary>
    /// Copies a file or a whole tree under a new parent. The source tree is listed before anything
    /// is created, so copying a folder into itself ends.
    /// </summary>
    public StoredItem Copy(StoredItem source, string parentId, string name)
    {
        lock (_gate)
        {
            var ids = new Dictionary<string, string>();
            StoredItem? top = null;
            foreach (var item in Subtree(source))
            {
                var copy = new StoredItem { Id = NewId(), Name = item == source ? name : item.Name, ParentId = item == source ? parentId : ids[item.ParentId!], IsFolder = item.IsFolder, Size = item.Size, Md5 = item.Md5 };
                if (!item.IsFolder) System.IO.File.Copy(ContentPath(item.Id), ContentPath(copy.Id));
                ids[item.Id] = copy.Id; _items[copy.Id] = copy; top ??= copy;
            }
            SaveIndex(); return top!;
        }
    }

    /// <summary>The item first, then its descendants, parents always before their children.</summary>
    private List<StoredItem> Subtree(StoredItem root)
    {
        var result = new List<StoredItem> { root };
        for (var i = 0; i < result.Count; i++) result.AddRange(_items.Values.Where(item => item.ParentId == result[i].Id));
        return result;
    }

    private StoredItem Add(StoredItem item) { _items[item.Id] = item; SaveIndex(); return item; }

    private void WriteContent(StoredItem item, byte[] data)
    {
        WriteAtomic(ContentPath(item.Id), data);
        item.Size = data.Length; item.Md5 = Convert.ToHexStringLower(MD5.HashData(data));
    }

    private void SaveIndex() => WriteAtomic(Path.Combine(_folder, "index.json"), JsonSerializer.SerializeToUtf8Bytes(_items.Values));

    /// <summary>Writes a temp file beside the target and moves it over, so readers see the old or the new file whole.</summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        System.IO.File.WriteAllBytes(path + ".tmp", data);
        System.IO.File.Move(path + ".tmp", path, true);
    }

    private string ContentPath(string id) => Path.Combine(_folder, "content", id);
    private string NewId() => _idPrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
}
