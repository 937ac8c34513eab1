using System.Buffers.Text;
using System.Text;

namespace BelviFen.Storage.OneDrive;

/// <summary>
/// Wraps a drive id and an item id in one prefixed token, each part URL-safe Base64 without padding
/// and the two joined by '.', so ids holding '!' or other characters round-trip through Parse.
/// </summary>
public sealed record OneDriveLocation(string DriveId, string ItemId)
{
    private const string Prefix = "onedrive:";
    public string OpaqueId => Prefix + Encode(DriveId) + "." + Encode(ItemId);
    public static OneDriveLocation Create(string driveId, string? itemId)
    {
        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(itemId)) throw new InvalidDataException("Pusty identyfikator folderu OneDrive.");
        return new OneDriveLocation(driveId, itemId);
    }
    public static OneDriveLocation Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith(Prefix, StringComparison.Ordinal)) throw new InvalidDataException("Nieprawidłowy identyfikator folderu OneDrive.");
        // Exactly two parts: a missing part or a third one is refused, and a blank part fails in
        // Create.
        var parts = value[Prefix.Length..].Split('.');
        if (parts.Length != 2) throw new InvalidDataException("Nieprawidłowy identyfikator folderu OneDrive.");
        return Create(Decode(parts[0]), Decode(parts[1]));
    }
    private static string Encode(string value) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(value));
    private static string Decode(string value)
    {
        // Reverses the URL-safe alphabet and restores the '=' padding to a multiple of four.
        var encoded = value.Replace('-', '+').Replace('_', '/');
        encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
        catch (FormatException exception) { throw new InvalidDataException("Nieprawidłowy identyfikator folderu OneDrive.", exception); }
    }
}
