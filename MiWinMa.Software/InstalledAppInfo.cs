namespace MiWinMa.Software;

/// <summary>
/// 表示一个已安装程序或系统组件的只读信息。
/// </summary>
/// <param name="Id">稳定标识；卸载注册表项可使用注册表键名，Appx 使用包全名。</param>
/// <param name="Name">展示名称。</param>
/// <param name="Publisher">发布者；未知时为空。</param>
/// <param name="Version">版本；未知时为空。</param>
/// <param name="Kind">应用类型。</param>
/// <param name="EstimatedBytes">本机卸载注册表或包清单提供的估算体积。</param>
/// <param name="Risk">删除风险等级。</param>
/// <param name="RiskReason">风险原因，供界面与确认弹窗复用。</param>
/// <param name="CanRemove">是否存在受支持的卸载方式。</param>
/// <param name="RequiresAdministrator">卸载是否要求管理员权限。</param>
/// <param name="Source">数据来源说明，便于排障和 UI 展示。</param>
/// <param name="UninstallCommand">原始卸载命令；UWP 为空。</param>
/// <param name="QuietUninstallCommand">静默卸载命令；若注册表不提供则为空。</param>
/// <param name="ProductCode">Windows Installer 产品码；仅 MSI 项使用。</param>
/// <param name="PackageFullName">MSIX/Appx 包全名；仅封装应用使用。</param>
public sealed record InstalledAppInfo(
    string Id,
    string Name,
    string? Publisher,
    string? Version,
    InstalledAppKind Kind,
    long EstimatedBytes,
    MiWinMa.Core.Security.RiskLevel Risk,
    string RiskReason,
    bool CanRemove,
    bool RequiresAdministrator,
    string Source,
    string? UninstallCommand = null,
    string? QuietUninstallCommand = null,
    string? ProductCode = null,
    string? PackageFullName = null)
{
    /// <summary>
    /// 拼合可搜索文本，避免 UI 层重复维护搜索字段。
    /// </summary>
    public string SearchText => string.Join(
        ' ',
        new[] { Name, Publisher, Version, Kind.ToString(), Source, RiskReason }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
}

/// <summary>
/// Desktop programs come first, so lists sorted by kind show them before Windows apps.
/// </summary>
public enum InstalledAppKind
{
    DesktopProgram,
    WindowsApp
}
