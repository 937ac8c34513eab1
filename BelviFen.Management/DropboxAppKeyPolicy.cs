/*
 * Chooses which Dropbox App Key to use, either a user-supplied custom key or the build's official
 * key, and tells whether a requested choice matches the current one.
 */
namespace BelviFen.Management;

public sealed record DropboxAppKeySelection(bool UseCustomApp, string AppKey, string? CustomAppKey);

/// <summary>
/// Własna aplikacja używa wyłącznie podanego przez użytkownika App Key; oficjalny key builda
/// nigdy nie jest wysyłany do Dropboxa dla takiej decyzji.
/// </summary>
public static class DropboxAppKeyPolicy
{
    public static DropboxAppKeySelection Select(string? officialAppKey, bool useCustomApp, string? customAppKey)
    {
        if (useCustomApp)
        {
            // Custom keys are trimmed; null or whitespace-only input raises InvalidDataException.
            var customKey = string.IsNullOrWhiteSpace(customAppKey) ? null : customAppKey.Trim();
            if (customKey is null) throw new InvalidDataException("Podaj App Key własnej aplikacji Dropbox.");
            return new DropboxAppKeySelection(true, customKey, customKey);
        }

        var official = officialAppKey?.Trim() ?? string.Empty;
        // An official key that is empty after trimming, or still contains the text CONFIGURE in
        // any letter case, counts as not set.
        if (string.IsNullOrWhiteSpace(official) || official.Contains("CONFIGURE", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Oficjalny build BelviFen nie zawiera Dropbox App Key. Skontaktuj się z dostawcą aplikacji.");
        return new DropboxAppKeySelection(false, official, null);
    }

    public static bool IsSameConfiguration(bool currentUseCustomApp, string? currentCustomAppKey, bool requestedUseCustomApp, string? requestedCustomAppKey)
    {
        if (currentUseCustomApp != requestedUseCustomApp)
            return false;
        // When both sides use the official key, the custom keys are ignored. Otherwise the keys
        // are compared after trimming, so " k" and "k" are equal.
        return !currentUseCustomApp || string.Equals(currentCustomAppKey?.Trim(), requestedCustomAppKey?.Trim(), StringComparison.Ordinal);
    }
}
