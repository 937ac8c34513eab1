namespace BelviFen.Storage.GoogleDrive;

/// <summary>
/// Format 1 holds the Google Drive sign-in details as one JSON string: the refresh token and the
/// client secret, which a Desktop client needs for every refresh, travel together.
/// </summary>
public sealed record GoogleDriveStoredCredential
{
    public int FormatVersion { get; init; } = 1;
    public required string ClientId { get; init; }
    public required string ClientSecret { get; init; }
    public required string RefreshToken { get; init; }
    public required string AccountId { get; init; }
    public required string DisplayName { get; init; }

    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(this);
    public static GoogleDriveStoredCredential Parse(string value)
    {
        var parsed = System.Text.Json.JsonSerializer.Deserialize<GoogleDriveStoredCredential>(
            value, new System.Text.Json.JsonSerializerOptions(
                System.Text.Json.JsonSerializerDefaults.Web))
            ?? throw new System.IO.InvalidDataException(
                "Poświadczenie Google Drive jest puste.");
        // Only what the refresh needs must be non-blank; AccountId and DisplayName may be blank.
        if (parsed.FormatVersion != 1 ||
            string.IsNullOrWhiteSpace(parsed.ClientId) ||
            string.IsNullOrWhiteSpace(parsed.ClientSecret) ||
            string.IsNullOrWhiteSpace(parsed.RefreshToken))
        {
            throw new System.IO.InvalidDataException(
                "Poświadczenie Google Drive jest niekompletne lub ma nieobsługiwaną wersję.");
        }
        return parsed;
    }
}
