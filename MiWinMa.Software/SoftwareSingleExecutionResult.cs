using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// 软件单项执行结果。
/// </summary>
public sealed record SoftwareSingleExecutionResult(
    OperationResult Result,
    bool RequiresRestart,
    string Details = "");
