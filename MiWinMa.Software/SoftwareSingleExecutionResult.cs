using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// Result of a single software run.
/// </summary>
public sealed record SoftwareSingleExecutionResult(
    OperationResult Result,
    bool RequiresRestart,
    string Details = "");
