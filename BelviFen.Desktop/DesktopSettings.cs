/*
 * Immutable record of desktop preferences; Default gives drive E, a Cache folder under common
 * application data, Information logging, and the close behavior as a Polish label.
 */
namespace BelviFen.Desktop;

internal sealed record DesktopSettings(bool StartWithWindows, char DefaultDriveLetter, string CachePath, long CacheLimitBytes, string LogLevel, string CloseBehavior)
{
    public bool StartWithWindows { get; init; } = StartWithWindows;
    public char DefaultDriveLetter { get; init; } = DefaultDriveLetter;
    public string CachePath { get; init; } = CachePath;
    public long CacheLimitBytes { get; init; } = CacheLimitBytes;
    public string LogLevel { get; init; } = LogLevel;
    public string CloseBehavior { get; init; } = CloseBehavior;
    /// <summary>
    /// The 10L keeps the product in long: 10 × 1024³ = 10737418240 bytes, which is past int range.
    /// </summary>
    public static DesktopSettings Default => new(false, 'E', Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelviFen", "Cache"), 10L * 1024 * 1024 * 1024, "Information", "Zamknij tylko GUI");
}
