using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// Result of a software offline download batch.
/// </summary>
public sealed record SoftwareOfflineDownloadResult(
    OperationResult Result,
    string TargetFolder,
    string Details = "");
