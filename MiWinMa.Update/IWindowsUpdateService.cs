using MiWinMa.Core.Results;

namespace MiWinMa.Update;

public interface IWindowsUpdateService
{
    /// <summary>
    /// Makes sure the offline scan catalog &lt;folder&gt;\wsusscn2.cab exists; downloads it when it
    /// is missing or a refresh is asked for. A failed refresh keeps the old file.
    /// </summary>
    Task<OperationResult> EnsureOfflineCatalogAsync(string folder, bool forceRefresh, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<OfflineUpdateScanResult<OfflineUpdateItem>> ScanOfflineAsync(string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<OperationResult> InstallOfflineAsync(IReadOnlyList<string> packagePaths, string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
