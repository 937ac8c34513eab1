/*
 * Holds a saved OneDrive sign-in as a JSON string. Serialize writes it, and Parse reads it back
 * and rejects empty, wrong-version or incomplete values.
 */
namespace BelviFen.Storage.OneDrive;

public sealed record OneDriveStoredCredential
{
    public int FormatVersion { get; init; } = 1;
    public required string ClientId { get; init; }
    public required string RefreshToken { get; init; }
    public required string AccountId { get; init; }
    public required string DisplayName { get; init; }
    public required string DriveId { get; init; }
    public required string DriveType { get; init; }

    /// <summary>
    /// Default options write PascalCase names. Parse uses web options, which match names
    /// case-insensitively, so Serialize output parses back.
    /// </summary>
    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(this);
    public static OneDriveStoredCredential Parse(string value)
    {
        var parsed = System.Text.Json.JsonSerializer.Deserialize<OneDriveStoredCredential>(
            value, new System.Text.Json.JsonSerializerOptions(
                System.Text.Json.JsonSerializerDefaults.Web))
            ?? throw new System.IO.InvalidDataException(
                "Poświadczenie OneDrive jest puste.");
        // Only these three strings are checked for blankness. AccountId, DisplayName and DriveType
        // are not checked here.
        if (parsed.FormatVersion != 1 ||
            string.IsNullOrWhiteSpace(parsed.ClientId) ||
            string.IsNullOrWhiteSpace(parsed.RefreshToken) ||
            string.IsNullOrWhiteSpace(parsed.DriveId))
        {
            throw new System.IO.InvalidDataException(
                "Poświadczenie OneDrive jest niekompletne lub ma nieobsługiwaną wersję.");
        }
        return parsed;
    }
}
