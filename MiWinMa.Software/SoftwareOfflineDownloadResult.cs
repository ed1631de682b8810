using MiWinMa.Core.Results;

namespace MiWinMa.Software;

/// <summary>
/// 软件离线下载批量执行结果。
/// </summary>
public sealed record SoftwareOfflineDownloadResult(
    OperationResult Result,
    string TargetFolder,
    string Details = "");
