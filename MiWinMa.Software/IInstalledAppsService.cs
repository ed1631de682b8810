using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// Lists installed desktop programs and Windows apps and removes the selected ones after checking
/// them again.
/// </summary>
public interface IInstalledAppsService
{
    Task<InstalledAppsAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default);

    Task<AppRemovalExecutionResult> RemoveAsync(
        IReadOnlyCollection<string> appIds,
        IProgress<AppRemovalProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public sealed record AppRemovalExecutionResult(
    OperationResult Result,
    int RemovedCount,
    int FailedCount,
    int SkippedCount,
    bool RequiresRestart);
