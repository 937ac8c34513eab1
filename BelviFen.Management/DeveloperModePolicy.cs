namespace BelviFen.Management;

/// <summary>Token deweloperski działa wyłącznie razem z włączonym przełącznikiem trybu pulpitu.</summary>
public static class DeveloperModePolicy
{
    /// <summary>
    /// Only the exact string "1" counts; null, "true" or " 1" leave it off.
    /// </summary>
    public static bool IsEnabled(bool serviceAllowsDeveloperToken, string? desktopMode) =>
        serviceAllowsDeveloperToken && string.Equals(desktopMode, "1", StringComparison.Ordinal);
}
