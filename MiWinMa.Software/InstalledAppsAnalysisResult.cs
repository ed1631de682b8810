namespace MiWinMa.Software;

/// <summary>
/// 已安装程序枚举结果。
/// </summary>
public sealed record InstalledAppsAnalysisResult(
    IReadOnlyList<InstalledAppInfo> Apps,
    TimeSpan Duration,
    string? Error = null)
{
    /// <summary>
    /// 枚举阶段是否至少成功拿到数据。
    /// </summary>
    public bool Success => string.IsNullOrWhiteSpace(Error) || Apps.Count > 0;

    /// <summary>
    /// 传统桌面应用数量。
    /// </summary>
    public int DesktopCount => Apps.Count(x => x.Kind == InstalledAppKind.DesktopProgram);

    /// <summary>
    /// 商店/封装应用数量。
    /// </summary>
    public int WindowsAppCount => Apps.Count(x => x.Kind == InstalledAppKind.WindowsApp);

    /// <summary>
    /// 可执行卸载的数量。
    /// </summary>
    public int RemovableCount => Apps.Count(x => x.CanRemove && x.Risk != MiWinMa.Core.Security.RiskLevel.Protected && x.Risk != MiWinMa.Core.Security.RiskLevel.Red);

    /// <summary>
    /// 受保护或高风险数量。
    /// </summary>
    public int ProtectedCount => Apps.Count(x => !x.CanRemove || x.Risk is MiWinMa.Core.Security.RiskLevel.Red or MiWinMa.Core.Security.RiskLevel.Protected);
}
