/*
 * Contract for scanning the offline catalog for missing updates of non-Windows Microsoft products
 * and installing the selected local packages, each with optional progress and a cancellation
 * token.
 */
namespace MiWinMa.Update;

public interface IMicrosoftSoftwareUpdateService
{
    Task<OfflineUpdateScanResult<MicrosoftSoftwareUpdateItem>> ScanOfflineAsync(string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<MicrosoftSoftwareInstallResult> InstallOfflineAsync(IReadOnlyList<string> packagePaths, string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
