/*
 * Packs a Google Drive file id into an opaque string and unpacks it again. The id's UTF-8 bytes
 * become URL-safe Base64 without padding, prefixed by "gdrive:". Parse reverses this and rejects
 * values without the prefix and ids that decode to blank.
 */
using System.Text;

namespace BelviFen.Storage.GoogleDrive;

public sealed record GoogleDriveLocation(string FileId)
{
    private const string Prefix = "gdrive:";
    public static GoogleDriveLocation Root { get; } = new("root");
    /// <summary>
    /// For FileId "root", the Base64 "cm9vdA==" loses its padding, giving "gdrive:cm9vdA".
    /// </summary>
    public string OpaqueId => Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(FileId)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static GoogleDriveLocation Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith(Prefix, StringComparison.Ordinal)) throw new InvalidDataException("Nieprawidłowy identyfikator folderu Google Drive.");
        // Padding is rebuilt to a multiple of four before decoding: six characters pad to
        // (6+3)/4*4 = 8, adding "==".
        string encoded = value[Prefix.Length..].Replace('-', '+').Replace('_', '/'); encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
        string fileId = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); if (string.IsNullOrWhiteSpace(fileId)) throw new InvalidDataException("Pusty identyfikator folderu Google Drive."); return new GoogleDriveLocation(fileId);
    }
}
