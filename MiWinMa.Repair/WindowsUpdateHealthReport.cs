using System.Collections.Generic;

namespace MiWinMa.Repair;

/// <summary>
/// Windows Update 服务信息。
/// </summary>
public sealed record WindowsUpdateServiceInfo(
    string Name,
    string DisplayName,
    bool Exists,
    string State,
    string StartMode,
    bool IsDisabled);

/// <summary>
/// Windows Update 健康检查结果。
/// </summary>
public sealed record WindowsUpdateHealthReport(
    WindowsUpdateHealthState State,
    string StateText,
    string Summary,
    IReadOnlyList<WindowsUpdateServiceInfo> Services,
    long SoftwareDistributionBytes,
    long DownloadCacheBytes,
    long Catroot2Bytes,
    bool RebootPending,
    string Details);
