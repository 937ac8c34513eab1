/*
 * Loads and saves DesktopSettings as indented JSON under the user's local application data. Load
 * falls back to defaults when the file is missing. Saving also writes or removes the per-user Run
 * registry value, so the start-with-Windows flag takes effect.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;

namespace BelviFen.Desktop;

internal static class DesktopSettingsStore
{
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelviFen");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "desktop-settings.json");

    public static async Task<DesktopSettings> LoadAsync()
    {
        if (!File.Exists(FilePath)) return DesktopSettings.Default;
        await using var stream = File.OpenRead(FilePath);
        // A JSON null literal deserializes to null and yields the defaults; malformed JSON throws
        // to the caller.
        return await JsonSerializer.DeserializeAsync<DesktopSettings>(stream) ?? DesktopSettings.Default;
    }

    public static async Task SaveAsync(DesktopSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        await using (var stream = File.Create(FilePath))
            await JsonSerializer.SerializeAsync(stream, settings, new JsonSerializerOptions { WriteIndented = true });

        // The value holds the quoted process path, so a path with spaces still launches.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (settings.StartWithWindows)
            key?.SetValue("BelviFen", $"\"{Environment.ProcessPath}\"");
        else
            key?.DeleteValue("BelviFen", throwOnMissingValue: false);
    }
}
