using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// Result of a software batch run.
/// </summary>
public sealed record SoftwareBatchExecutionResult(
    OperationResult Result,
    int SuccessfulCount,
    int FailedCount,
    int SkippedCount,
    bool RequiresRestart,
    IReadOnlyList<string> Details);
