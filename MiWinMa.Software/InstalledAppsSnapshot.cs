using System;
using System.Collections.Generic;

namespace MiWinMa.Software;

/// <summary>
/// 已保存的已安装应用程序快照
/// </summary>
internal sealed record InstalledAppsSnapshot(
    DateTimeOffset CreatedAt,
    string MachineName,
    IReadOnlyList<InstalledAppInfo> SelectedApps,
    string Note
);
