using MiWinMa.Core.Results;

namespace MiWinMa.Repair;

/// <summary>
/// Inspects and repairs local Windows Update health.
/// </summary>
public interface IWindowsUpdateRepairService
{
    /// <summary>
    /// Returns Windows Update health diagnostics.
    /// </summary>
    Task<WindowsUpdateHealthReport> DiagnoseAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restarts the Windows Update related services.
    /// </summary>
    Task<OperationResult> RestartServicesAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets the local Windows Update caches.
    /// </summary>
    Task<OperationResult> ResetUpdateCacheAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);
}
