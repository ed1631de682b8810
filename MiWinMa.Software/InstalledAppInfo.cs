namespace MiWinMa.Software;

/// <summary>
/// Read-only information on one installed program or system component.
/// </summary>
/// <param name="Id">Stable identifier; an Uninstall registry entry may use its key name, Appx uses the package full name.</param>
/// <param name="Name">Display name.</param>
/// <param name="Publisher">Publisher; empty when unknown.</param>
/// <param name="Version">Version; empty when unknown.</param>
/// <param name="Kind">Kind of app.</param>
/// <param name="EstimatedBytes">Estimated size from the local Uninstall registry or package manifest.</param>
/// <param name="Risk">Risk level of removing it.</param>
/// <param name="RiskReason">Reason for the risk, shared by the view and the confirmation dialog.</param>
/// <param name="CanRemove">Whether a supported way to uninstall exists.</param>
/// <param name="RequiresAdministrator">Whether uninstalling needs administrator rights.</param>
/// <param name="Source">Where the data came from, for troubleshooting and display.</param>
/// <param name="UninstallCommand">Uninstall command as registered; empty for UWP.</param>
/// <param name="QuietUninstallCommand">Quiet uninstall command; empty if the registry provides none.</param>
/// <param name="ProductCode">Windows Installer product code; used for MSI entries only.</param>
/// <param name="PackageFullName">MSIX/Appx package full name; used for packaged apps only.</param>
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
    /// Joins the searchable text, so the UI layer does not keep its own search fields.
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
