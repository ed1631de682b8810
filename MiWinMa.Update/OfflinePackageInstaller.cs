using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Processes;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Update;

internal enum InstallOutcome
{
    Success,
    Restart,
    /// <summary>
    /// The installer rejected its silent switches and has to run with its own dialog.
    /// </summary>
    NeedsUser,
    Failed
}

/// <summary>
/// Installs local update packages one by one, each by its type, after a JSON snapshot of the batch
/// and under one transaction. Shared by the Windows and the Microsoft software updates; only the
/// latter expands a .cab that holds .msp patches instead of handing it to DISM.
/// </summary>
internal sealed class OfflinePackageInstaller
{
    private readonly string _backupFolder;
    private readonly IAppLogger _logger;
    private readonly ITransactionService _transactions;
    private readonly bool _expandCabPatches;

    public OfflinePackageInstaller(AppPaths paths, IAppLogger logger, ITransactionService transactions, bool expandCabPatches = false)
    {
        _backupFolder = Path.Combine(paths.Backups, "Updates");
        _logger = logger;
        _transactions = transactions;
        _expandCabPatches = expandCabPatches;
    }

    public async Task<MicrosoftSoftwareInstallResult> InstallAsync(
        string title,
        IReadOnlyList<string> packagePaths,
        string folder,
        IProgress<OfflineUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new OfflineUpdateProgress("Sicherung", null, "Manifest der Updatepakete wird geschrieben..."));
        var snapshot = await JsonSnapshot.WriteAsync(_backupFolder, "offline-install", new { Folder = folder, Packages = packagePaths }, cancellationToken);
        var transaction = await _transactions.CreateAsync(title, cancellationToken);
        await _transactions.AddStepAsync(transaction.Id, new TransactionStep
        {
            Module = "Update",
            Action = "InstallOfflinePackages",
            Description = $"{packagePaths.Count} lokale(s) Updatepaket(e) installieren",
            Risk = RiskLevel.Orange,
            RollbackData =
            {
                ["SnapshotFile"] = snapshot,
                ["RecoveryNote"] = "Installierte Updates lassen sich unter „Installierte Updates“ bzw. mit DISM /Remove-Package wieder entfernen."
            }
        }, cancellationToken);

        int succeeded = 0, failed = 0, interactive = 0;
        var restart = false;
        var details = new List<string>();
        for (var index = 0; index < packagePaths.Count; index++)
        {
            var path = packagePaths[index];
            var name = Path.GetFileName(path);
            progress?.Report(new OfflineUpdateProgress($"Paket {index + 1} von {packagePaths.Count}", index * 100d / packagePaths.Count, name + " wird installiert..."));
            try
            {
                var (file, arguments) = Command(path);
                var patchExitCode = _expandCabPatches && Path.GetExtension(path).Equals(".cab", StringComparison.OrdinalIgnoreCase)
                    ? await InstallCabPatchesAsync(path, cancellationToken)
                    : null;
                var exitCode = patchExitCode ?? (await ProcessRunner.RunAsync(file, arguments, cancellationToken: cancellationToken)).ExitCode;
                var outcome = Classify(exitCode);
                if (outcome == InstallOutcome.NeedsUser && file == path)
                {
                    // Not every Microsoft EXE knows /quiet: run it again with its own dialog.
                    interactive++;
                    exitCode = (await ProcessRunner.RunAsync(path, [], cancellationToken: cancellationToken)).ExitCode;
                    outcome = Classify(exitCode);
                }

                if (outcome is InstallOutcome.Success or InstallOutcome.Restart)
                {
                    succeeded++;
                    restart |= outcome == InstallOutcome.Restart;
                    details.Add(name + (outcome == InstallOutcome.Restart ? ": installiert, Neustart erforderlich" : ": installiert"));
                }
                else
                {
                    failed++;
                    details.Add($"{name}: fehlgeschlagen (Exitcode {exitCode})");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                failed++;
                details.Add($"{name}: fehlgeschlagen ({exception.Message})");
            }
        }

        var summary = $"{succeeded} installiert, {failed} fehlgeschlagen, {interactive} interaktiv.";
        _logger.Info($"{title}: {summary}", "Update");
        if (succeeded == 0 && failed > 0)
            await _transactions.FailAsync(transaction.Id, summary, cancellationToken);
        else if (restart)
            await _transactions.MarkPendingRebootAsync(transaction.Id, summary, cancellationToken);
        else
            await _transactions.CompleteAsync(transaction.Id, summary, cancellationToken);
        return new MicrosoftSoftwareInstallResult(succeeded, failed, interactive, restart, details);
    }

    private static (string File, string[] Arguments) Command(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".msp" => ("msiexec.exe", ["/p", path, "/qn", "/norestart"]),
        ".msi" => ("msiexec.exe", ["/i", path, "/qn", "/norestart"]),
        ".exe" => (path, ["/quiet", "/norestart"]),
        _ => ("dism.exe", ["/Online", "/Add-Package", "/PackagePath:" + path, "/NoRestart"])
    };

    /// <summary>
    /// Office and other MSI-based product updates come as a .cab of .msp patches, which DISM cannot
    /// install: expand.exe unpacks the patches into a folder of their own and each runs with
    /// msiexec /p. Returns the package's exit code, or null when the cab holds no .msp.
    /// </summary>
    private static async Task<int?> InstallCabPatchesAsync(string cab, CancellationToken cancellationToken)
    {
        var folder = Directory.CreateTempSubdirectory("miwinma-cab-").FullName;
        try
        {
            await ProcessRunner.RunAsync("expand.exe", [cab, "-F:*.msp", folder], cancellationToken: cancellationToken);
            var exitCodes = new List<int>();
            foreach (var patch in Directory.GetFiles(folder, "*.msp", SearchOption.AllDirectories))
                exitCodes.Add((await ProcessRunner.RunAsync("msiexec.exe", ["/p", patch, "/qn", "/norestart"], cancellationToken: cancellationToken)).ExitCode);
            return exitCodes.Count == 0 ? null : PackageExitCode(exitCodes);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The exit code that stands for a package of several patches: the worst outcome wins, in the
    /// order success, restart, needs the user, failed.
    /// </summary>
    internal static int PackageExitCode(IEnumerable<int> exitCodes) => exitCodes.MaxBy(Classify);

    /// <summary>
    /// Exit codes of DISM, msiexec and Microsoft's EXE installers: 3010 and 1641 mean installed
    /// with a restart pending; 87 and 1639 mean the command line was refused.
    /// </summary>
    internal static InstallOutcome Classify(int exitCode) => exitCode switch
    {
        0 => InstallOutcome.Success,
        3010 or 1641 => InstallOutcome.Restart,
        87 or 1639 => InstallOutcome.NeedsUser,
        _ => InstallOutcome.Failed
    };
}
