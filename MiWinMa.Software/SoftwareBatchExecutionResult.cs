using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// 软件批量执行结果。
/// </summary>
public sealed record SoftwareBatchExecutionResult(
    OperationResult Result,
    int SuccessfulCount,
    int FailedCount,
    int SkippedCount,
    bool RequiresRestart,
    IReadOnlyList<string> Details);
