/*
 * Immutable records carry the results of winget update scans and package searches, plus progress
 * reports. Each result's Success requires winget to be available and the error text to be blank. A
 * warning never affects Success. Blank sources display as "-".
 */
namespace MiWinMa.Software;

public sealed record SoftwareUpdateInfo(
    string Name,
    string Id,
    string InstalledVersion,
    string AvailableVersion,
    string Source,
    bool UpdateAvailable = true)
{
    public string DisplaySource => string.IsNullOrWhiteSpace(Source) ? "-" : Source;

    public string StatusText => UpdateAvailable ? "Update verfügbar" : "Aktuell";
}

public sealed record SoftwareSearchPackageInfo(
    string Name,
    string Id,
    string Version,
    string Source,
    string MatchText = "")
{
    /// <summary>
    /// Only a source equal to "msstore", compared case-insensitively, rules out offline download,
    /// so an empty source still counts as supporting it.
    /// </summary>
    public bool SupportsOfflineDownload => !Source.Equals("msstore", StringComparison.OrdinalIgnoreCase);

    public string DisplaySource => string.IsNullOrWhiteSpace(Source) ? "-" : Source;
}

public sealed record SoftwareUpdateScanResult(
    bool WingetAvailable,
    string WingetVersion,
    IReadOnlyList<SoftwareUpdateInfo> Updates,
    string? Warning = null,
    string? Error = null)
{
    /// <summary>
    /// A warning alone still leaves Success true.
    /// </summary>
    public bool Success => WingetAvailable && string.IsNullOrWhiteSpace(Error);
}

public sealed record SoftwareSearchResult(
    bool WingetAvailable,
    string WingetVersion,
    IReadOnlyList<SoftwareSearchPackageInfo> Packages,
    string? Warning = null,
    string? Error = null)
{
    public bool Success => WingetAvailable && string.IsNullOrWhiteSpace(Error);
}

/// <summary>
/// Current and Total default to zero and Percent to null, so a report can carry just a phase and
/// detail.
/// </summary>
public sealed record SoftwareManagerProgress(
    string Phase,
    string Detail,
    int Current = 0,
    int Total = 0,
    double? Percent = null);
