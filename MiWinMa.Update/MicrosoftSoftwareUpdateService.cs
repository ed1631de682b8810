/*
 * Scans the shared offline catalog for missing updates of Microsoft products other than Windows
 * and installs the chosen local packages. Scanning goes to OfflineCatalog.ScanAsync with windows
 * set to false; installing goes to an OfflinePackageInstaller built with cab patch expansion on,
 * and runs only for administrators.
 */
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Update;

/// <summary>
/// Security updates of Microsoft products other than Windows (Office MSI, SQL Server, .NET …) from
/// the same offline catalog; each local package is installed by its type.
/// </summary>
public sealed class MicrosoftSoftwareUpdateService : IMicrosoftSoftwareUpdateService
{
    /// <summary>
    /// Files with these extensions in the work folder count as packages; any .cab other than
    /// wsusscn2.cab is included.
    /// </summary>
    internal static readonly string[] PackageExtensions = [".msp", ".msi", ".exe", ".cab", ".msu"];

    private readonly IPrivilegeService _privileges;
    private readonly OfflinePackageInstaller _installer;

    public MicrosoftSoftwareUpdateService(IAppLogger logger, IPrivilegeService privileges, ITransactionService transactions, AppPaths paths)
    {
        _privileges = privileges;
        _installer = new OfflinePackageInstaller(paths, logger, transactions, expandCabPatches: true);
    }

    public Task<OfflineUpdateScanResult<MicrosoftSoftwareUpdateItem>> ScanOfflineAsync(string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default) =>
        OfflineCatalog.ScanAsync(folder, windows: false, PackageExtensions, item => new MicrosoftSoftwareUpdateItem(item), progress, cancellationToken);

    /// <summary>
    /// Without admin rights nothing is installed: every requested package is counted as failed and
    /// a single message explains why.
    /// </summary>
    public Task<MicrosoftSoftwareInstallResult> InstallOfflineAsync(IReadOnlyList<string> packagePaths, string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default) =>
        _privileges.IsAdministrator
            ? _installer.InstallAsync("Microsoft-Software-Updates offline installieren", packagePaths, folder, progress, cancellationToken)
            : Task.FromResult(new MicrosoftSoftwareInstallResult(0, packagePaths.Count, 0, false, ["Die Installation von Microsoft-Software-Updates benötigt Administratorrechte."]));
}
