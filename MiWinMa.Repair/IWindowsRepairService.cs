using MiWinMa.Core.Results;

namespace MiWinMa.Repair;

/// <summary>
/// Provides read-only diagnostics and staged Windows integrity repair operations.
/// Repair operations invoke built-in Windows maintenance tools.
/// </summary>
public interface IWindowsRepairService
{
    /// <summary>
    /// Returns the current DISM and SFC health state without changing the system.
    /// </summary>
    Task<WindowsHealthReport> DiagnoseAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Scans for component-store corruption.
    /// </summary>
    Task<OperationResult> ScanHealthAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Repairs the Windows image using DISM.
    /// </summary>
    Task<OperationResult> RestoreHealthAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs System File Checker to repair protected Windows files.
    /// </summary>
    Task<OperationResult> RunSfcAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes superseded components. This can make previous updates impossible to uninstall.
    /// </summary>
    Task<OperationResult> CleanupComponentStoreAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Read-only analysis of a local WIM/ESD repair source.
    /// </summary>
    Task<WindowsRepairSourceReport> AnalyzeRepairSourceAsync(string sourcePath, IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Repairs using a specific image index of a local repair source.
    /// </summary>
    Task<OperationResult> RestoreHealthFromSourceAsync(string sourcePath, int imageIndex, IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads rollback state.
    /// </summary>
    Task<WindowsRollbackReport> DiagnoseRollbackAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Initiates Windows rollback.
    /// </summary>
    Task<OperationResult> InitiateRollbackAsync(IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyzes an installation source for in-place repair, upgrade or downgrade detection.
    /// </summary>
    Task<WindowsInPlacePreflightReport> AnalyzeInPlaceSourceAsync(string sourcePath, IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts an in-place repair from the given source and image index.
    /// </summary>
    Task<OperationResult> StartInPlaceRepairAsync(string sourcePath, int imageIndex, IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts an interactive downgrade from the given source and image index.
    /// </summary>
    Task<OperationResult> StartInteractiveDowngradeAsync(string sourcePath, int imageIndex, IProgress<WindowsRepairProgress>? progress = null, CancellationToken cancellationToken = default);
}
