namespace MiWinMa.Software;

/// <summary>
/// Result of enumerating the installed programs.
/// </summary>
public sealed record InstalledAppsAnalysisResult(
    IReadOnlyList<InstalledAppInfo> Apps,
    TimeSpan Duration,
    string? Error = null)
{
    /// <summary>
    /// Whether the enumeration got at least some data.
    /// </summary>
    public bool Success => string.IsNullOrWhiteSpace(Error) || Apps.Count > 0;

    /// <summary>
    /// Number of classic desktop programs.
    /// </summary>
    public int DesktopCount => Apps.Count(x => x.Kind == InstalledAppKind.DesktopProgram);

    /// <summary>
    /// Number of Store/packaged apps.
    /// </summary>
    public int WindowsAppCount => Apps.Count(x => x.Kind == InstalledAppKind.WindowsApp);

    /// <summary>
    /// Number of entries that can be uninstalled.
    /// </summary>
    public int RemovableCount => Apps.Count(x => x.CanRemove && x.Risk != MiWinMa.Core.Security.RiskLevel.Protected && x.Risk != MiWinMa.Core.Security.RiskLevel.Red);

    /// <summary>
    /// Number of protected or high-risk entries.
    /// </summary>
    public int ProtectedCount => Apps.Count(x => !x.CanRemove || x.Risk is MiWinMa.Core.Security.RiskLevel.Red or MiWinMa.Core.Security.RiskLevel.Protected);
}
