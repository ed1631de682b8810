namespace MiWinMa.Update;

/// <summary>
/// A step of a long update job; a null Percent means the step's length is unknown.
/// </summary>
public sealed record OfflineUpdateProgress(string Phase, double? Percent, string? Detail = null);

/// <summary>
/// An update the offline catalog reports missing, with the packages in the work folder whose file
/// name carries one of its KB numbers.
/// </summary>
public record OfflineUpdateItem(
    string Title,
    IReadOnlyList<string> KbNumbers,
    string Severity,
    long SizeBytes,
    IReadOnlyList<string> LocalPackagePaths)
{
    public string KbText => KbNumbers.Count == 0 ? "-" : string.Join(", ", KbNumbers.Select(x => "KB" + x));
    public string SizeText => SizeBytes > 0 ? UpdateFormat.Bytes(SizeBytes) : "-";
    public bool HasLocalPackage => LocalPackagePaths.Count > 0;
    public string PackageStatusText => HasLocalPackage
        ? "Lokal: " + string.Join(", ", LocalPackagePaths.Select(Path.GetFileName))
        : "Paket fehlt im Arbeitsordner";
}

/// <summary>
/// A missing update of another Microsoft product; its packages may be MSP, MSI, EXE, CAB or MSU.
/// </summary>
public sealed record MicrosoftSoftwareUpdateItem : OfflineUpdateItem
{
    internal MicrosoftSoftwareUpdateItem(OfflineUpdateItem item) : base(item) { }

    /// <summary>
    /// EXE and MSI installers may show their own dialog.
    /// </summary>
    public bool NeedsInteractiveInstaller => LocalPackagePaths.Any(x => Path.GetExtension(x).ToLowerInvariant() is ".exe" or ".msi");
    public string PackageTypeText => HasLocalPackage
        ? string.Join(", ", LocalPackagePaths.Select(x => Path.GetExtension(x).TrimStart('.').ToUpperInvariant()).Distinct())
        : "-";
}

public sealed record OfflineUpdateScanResult<TItem>(
    IReadOnlyList<TItem> MissingUpdates,
    int LocalPackageCount,
    string ScanCabPath,
    DateTime ScanCabLastWriteTime)
    where TItem : OfflineUpdateItem
{
    public int MatchedUpdateCount => MissingUpdates.Count(x => x.HasLocalPackage);
    public int MissingPackageCount => MissingUpdates.Count(x => !x.HasLocalPackage);
}

public sealed record MicrosoftSoftwareInstallResult(
    int SuccessCount,
    int FailedCount,
    int InteractiveCount,
    bool RestartRequired,
    IReadOnlyList<string> Details);

/// <summary>
/// The Click-to-Run installation and its update policies; the parameterless instance means that
/// no installation was found.
/// </summary>
public sealed record Microsoft365InstallationInfo
{
    public bool IsInstalled { get; init; }
    public string Version { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
    public string Culture { get; init; } = string.Empty;
    /// <summary>
    /// The Office Deployment Tool's channel name, or "Unbekannt".
    /// </summary>
    public string ChannelName { get; init; } = string.Empty;
    public IReadOnlyList<string> ProductIds { get; init; } = [];
    public string ProductText => string.Join(", ", ProductIds);
    public bool IsPolicyManaged { get; init; }
    public string PolicyDescription { get; init; } = string.Empty;
}

public sealed record Microsoft365OfflinePackageInfo(bool IsReady, string TargetVersion, string SizeText, string RootPath);

internal static class UpdateFormat
{
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return unit == 0 ? $"{bytes} B" : $"{value:0.0} {units[unit]}";
    }
}
