using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Update;

/// <summary>
/// Windows updates for offline machines: the scan catalog wsusscn2.cab and the .msu/.cab packages
/// lie in one work folder; packages are installed with DISM and never restart Windows.
/// </summary>
public sealed class WindowsUpdateService : IWindowsUpdateService
{
    /// <summary>
    /// Windows updates come only as .msu or .cab. Any other file in the folder is not offered for
    /// install.
    /// </summary>
    internal static readonly string[] PackageExtensions = [".msu", ".cab"];

    private readonly IAppLogger _logger;
    private readonly IPrivilegeService _privileges;
    private readonly OfflinePackageInstaller _installer;

    public WindowsUpdateService(IAppLogger logger, IPrivilegeService privileges, ITransactionService transactions, AppPaths paths)
    {
        _logger = logger;
        _privileges = privileges;
        _installer = new OfflinePackageInstaller(paths, logger, transactions);
    }

    /// <summary>
    /// forceRefresh is passed on, so the caller decides whether an existing wsusscn2.cab is
    /// downloaded again.
    /// </summary>
    public Task<OperationResult> EnsureOfflineCatalogAsync(string folder, bool forceRefresh, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default) =>
        UpdateDownload.EnsureFileAsync(OfflineCatalog.Url, Path.Combine(folder, OfflineCatalog.FileName), forceRefresh, "Der Scan-Katalog wsusscn2.cab", progress, _logger, cancellationToken);

    /// <summary>
    /// Windows items are passed through unchanged; the projection is the identity.
    /// </summary>
    public Task<OfflineUpdateScanResult<OfflineUpdateItem>> ScanOfflineAsync(string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default) =>
        OfflineCatalog.ScanAsync(folder, windows: true, PackageExtensions, item => item, progress, cancellationToken);

    public async Task<OperationResult> InstallOfflineAsync(IReadOnlyList<string> packagePaths, string folder, IProgress<OfflineUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Die Installation von Windows-Updates benötigt Administratorrechte.");

        var result = await _installer.InstallAsync("Windows-Updates offline installieren", packagePaths, folder, progress, cancellationToken);
        // The total comes from the requested paths, not from the installer's own counts. For
        // example, "2 von 3" is shown when one of three packages failed.
        var message = $"{result.SuccessCount} von {packagePaths.Count} Paket(en) installiert.";
        var details = string.Join(Environment.NewLine, result.Details);
        // Any failure decides the outcome: none succeeded gives Fail, some succeeded gives Warn. A
        // pending restart is then not reported.
        if (result.FailedCount > 0)
            return result.SuccessCount == 0 ? OperationResult.Fail("Kein Paket wurde installiert.", details) : OperationResult.Warn(message, details);
        // With no failures, a restart request is reported without rollback, because installed
        // packages are not undone.
        return result.RestartRequired
            ? OperationResult.Restart(message + " Windows muss neu gestartet werden.", details, rollbackAvailable: false)
            : OperationResult.Ok(message, details);
    }
}
