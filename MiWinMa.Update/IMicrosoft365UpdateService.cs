using MiWinMa.Core.Results;

namespace MiWinMa.Update;

public interface IMicrosoft365UpdateService
{
    Task<Microsoft365InstallationInfo> AnalyzeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the Office Deployment Tool to &lt;folder&gt;\Microsoft365\ODT\setup.exe.
    /// </summary>
    Task<OperationResult> EnsureOdtAsync(string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<Microsoft365OfflinePackageInfo> InspectOfflinePackageAsync(string folder, CancellationToken cancellationToken = default);

    Task<OperationResult> DownloadOfflinePackageAsync(string odtPath, string folder, Microsoft365InstallationInfo installation, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Points Click-to-Run at the local package and starts the update without closing Office
    /// programs; Skipped when the update was started but has not finished yet.
    /// </summary>
    Task<OperationResult> ApplyOfflineUpdateAsync(string odtPath, string folder, Microsoft365InstallationInfo installation, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
