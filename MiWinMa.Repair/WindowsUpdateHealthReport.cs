using System.Collections.Generic;

namespace MiWinMa.Repair;

/// <summary>
/// Information on one Windows Update service.
/// </summary>
public sealed record WindowsUpdateServiceInfo(
    string Name,
    string DisplayName,
    bool Exists,
    string State,
    string StartMode,
    bool IsDisabled);

/// <summary>
/// Result of the Windows Update health check.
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
