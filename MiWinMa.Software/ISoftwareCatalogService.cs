/*
 * Declares the WinGet jobs as one contract; each method takes an optional progress sink for phase
 * and detail text, and a cancellation token.
 */
using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// WinGet behind the Programs page: checks installed programs for updates, refreshes the sources,
/// upgrades the selected packages, searches, installs and downloads packages for offline use.
/// </summary>
public interface ISoftwareCatalogService
{
    /// <summary>
    /// Success needs winget to be found and no error text; a warning about packages with cut-short
    /// Ids does not make the scan fail.
    /// </summary>
    Task<SoftwareUpdateScanResult> ScanUpdatesAsync(
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<OperationResult> RefreshCatalogAsync(
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ids match case-insensitively against a fresh scan, and those with no update left count as
    /// skipped.
    /// </summary>
    Task<SoftwareBatchExecutionResult> UpgradeAsync(
        IReadOnlyCollection<string> packageIds,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<SoftwareSearchResult> SearchAsync(
        string query,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<SoftwareSingleExecutionResult> InstallAsync(
        SoftwareSearchPackageInfo package,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Packages whose source is msstore fail before anything is downloaded.
    /// </summary>
    Task<SoftwareOfflineDownloadResult> DownloadOfflineAsync(
        SoftwareSearchPackageInfo package,
        string targetFolder,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
