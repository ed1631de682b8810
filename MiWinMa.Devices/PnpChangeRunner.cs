using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Processes;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Devices;

/// <summary>
/// Runs the device services' pnputil commands: for a lasting change a JSON snapshot and a
/// transaction first, then every command in turn (one failure does not stop the rest). Driver
/// packages are never deleted: no command here passes /delete-driver.
/// </summary>
internal sealed class PnpChangeRunner(ITransactionService transactions, AppPaths paths, IAppLogger logger)
{
    internal static string[] Scan(string instanceId) =>
        instanceId.Length == 0 ? ["/scan-devices"] : ["/scan-devices", "/instanceid", instanceId];

    /// <summary>
    /// pnputil answers 3010 (ERROR_SUCCESS_REBOOT_REQUIRED) or prints a reboot notice when Windows
    /// can finish the change only after a restart. A failed run's text does not count: its usage
    /// text lists /reboot.
    /// </summary>
    internal static bool NeedsRestart(ProcessRunResult result) =>
        result.ExitCode == 3010
        || result.ExitCode == 0 && (result.Output.Contains("reboot", StringComparison.OrdinalIgnoreCase)
            || result.Output.Contains("neustart", StringComparison.OrdinalIgnoreCase));

    /// <param name="snapshot">The state before the change; null for a restart or a scan, which then
    /// run without snapshot and transaction.</param>
    public async Task<OperationResult> RunAsync(
        string title,
        string action,
        object? snapshot,
        IReadOnlyList<string[]> commands,
        string doneText,
        CancellationToken cancellationToken)
    {
        SystemTransaction? transaction = null;
        var details = new List<string>();
        if (snapshot is not null)
        {
            try
            {
                var file = await JsonSnapshot.WriteAsync(Path.Combine(paths.Backups, "Devices"), action, snapshot, cancellationToken);
                transaction = await transactions.CreateAsync(title, cancellationToken);
                await transactions.AddStepAsync(transaction.Id, new TransactionStep
                {
                    Module = "Devices",
                    Action = action,
                    Description = title,
                    Risk = RiskLevel.Orange,
                    RollbackData =
                    {
                        ["SnapshotFile"] = file,
                        ["AutomaticRollbackAvailable"] = "false",
                        ["RecoveryNote"] = "Die Treiberpakete bleiben im DriverStore; Windows richtet angeschlossene Geräte beim nächsten Erkennen neu ein."
                    }
                }, cancellationToken);
                details.Add("Snapshot: " + file);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.Error(title + ": Sicherung fehlgeschlagen.", ex, "Devices");
                return OperationResult.Fail("Sicherung fehlgeschlagen. Es wurde nichts geändert.", ex.Message);
            }
        }

        var failed = 0;
        var restart = false;
        foreach (var arguments in commands)
        {
            var line = "pnputil " + string.Join(' ', arguments);
            try
            {
                // Once begun, the change runs to its end, so no transaction is left half done.
                var result = await ProcessRunner.RunAsync("pnputil.exe", arguments, cancellationToken: CancellationToken.None);
                restart |= NeedsRestart(result);
                if (result.ExitCode is 0 or 3010) continue;
                failed++;
                details.Add($"{line}: {result.Output}");
            }
            catch (Exception ex)
            {
                failed++;
                details.Add($"{line}: {ex.Message}");
            }
        }

        var summary = $"{title}: {commands.Count - failed} von {commands.Count} Schritt(en) ausgeführt.";
        if (transaction is not null)
        {
            if (restart) await transactions.MarkPendingRebootAsync(transaction.Id, summary, CancellationToken.None);
            else if (failed == commands.Count) await transactions.FailAsync(transaction.Id, summary, CancellationToken.None);
            else await transactions.CompleteAsync(transaction.Id, summary, CancellationToken.None);
        }

        var text = string.Join(Environment.NewLine, details);
        if (failed > 0) logger.Warning(summary + " " + text, "Devices");
        else logger.Info(summary, "Devices");
        return failed == commands.Count ? OperationResult.Fail(title + " fehlgeschlagen.", text)
            : failed > 0 ? OperationResult.Warn(summary, text)
            : restart ? OperationResult.Restart(doneText + " Windows muss zum Abschluss neu gestartet werden.", text, rollbackAvailable: false)
            : OperationResult.Ok(doneText, text);
    }
}
