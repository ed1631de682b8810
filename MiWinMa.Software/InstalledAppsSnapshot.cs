using System;
using System.Collections.Generic;

namespace MiWinMa.Software;

/// <summary>
/// Saved snapshot of the installed applications
/// </summary>
internal sealed record InstalledAppsSnapshot(
    DateTimeOffset CreatedAt,
    string MachineName,
    IReadOnlyList<InstalledAppInfo> SelectedApps,
    string Note
);
