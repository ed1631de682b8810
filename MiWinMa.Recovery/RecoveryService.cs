/*
 * Creates, lists, checks and partly restores "safety backups", each one a folder holding a JSON
 * manifest plus the files exported by Windows tools. It also creates restore points and system
 * images, and lists transaction records together with a technical boot check.
 * CreateSafetyBackupAsync writes the manifest before any component runs and rewrites it after each
 * component. ListBackupsAsync, VerifyBackupAsync and RestoreDriversAsync find a backup only by
 * reading that manifest back. Every external tool runs through RunProcessAsync or
 * RunPowerShellAsync, which capture stdout and stderr; RunProcessAsync also turns each output line
 * into a progress report.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Recovery;

public sealed class RecoveryService : IRecoveryService
{
    /// <summary>
    /// The file name each backup folder must contain. Folders without it are ignored by
    /// ListBackupsAsync and rejected by VerifyBackupAsync and RestoreDriversAsync.
    /// </summary>
    private const string ManifestName = "MiWinMa-backup.json";
    /// <summary>
    /// Supplies the Backups, Transactions and Logs directories used below.
    /// </summary>
    private readonly AppPaths _paths;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Used only by RestoreDriversAsync, ConfirmTransactionAsync and RequestRollbackAsync.
    /// </summary>
    private readonly ITransactionService _transactions;
    /// <summary>
    /// Used only in RefreshTransactionsAsync, to observe pending boots before transaction files are
    /// read.
    /// </summary>
    private readonly BootSafetyService _bootSafety;
    /// <summary>
    /// Shared by manifest reads and writes and by transaction file reads. Case-insensitive matching
    /// lets JSON whose property casing differs still bind, and indented output keeps manifests
    /// readable on disk.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public RecoveryService(AppPaths paths, IAppLogger logger, ITransactionService transactions, BootSafetyService bootSafety)
    {
        _paths = paths;
        _logger = logger;
        _transactions = transactions;
        _bootSafety = bootSafety;
        // The default root is the Safety subfolder of the backups path. It is created in the
        // constructor, so an I/O failure here surfaces as a constructor exception.
        DefaultBackupRoot = Path.Combine(paths.Backups, "Safety");
        Directory.CreateDirectory(DefaultBackupRoot);
    }

    public string DefaultBackupRoot { get; }

    /// <summary>
    /// Looks only at the immediate subfolders of backupRoot, not deeper. A blank or missing root
    /// returns an empty array instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<SafetyBackupInfo>> ListBackupsAsync(string backupRoot, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(backupRoot) || !Directory.Exists(backupRoot))
            return Array.Empty<SafetyBackupInfo>();

        var result = new List<SafetyBackupInfo>();
        foreach (var folder in Directory.EnumerateDirectories(backupRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var manifestPath = Path.Combine(folder, ManifestName);
            if (!File.Exists(manifestPath))
                continue;

            // A broken manifest in one folder is logged as a warning and skipped, so it does not
            // hide the other backups.
            try
            {
                var manifest = await ReadManifestAsync(manifestPath, cancellationToken);
                // Only the exact format tag, compared without regard to case, is accepted;
                // manifests with any other tag are silently skipped.
                if (manifest is null || !string.Equals(manifest.Format, "MiWinMa-SafetyBackup-v1", StringComparison.OrdinalIgnoreCase))
                    continue;

                // These totals cover every component, including Failed ones, so they show what is
                // on disk rather than what succeeded.
                var files = manifest.Components.Sum(x => x.FileCount);
                var bytes = manifest.Components.Sum(x => x.TotalBytes);
                result.Add(new SafetyBackupInfo(
                    manifest.Id,
                    folder,
                    manifest.CreatedAt,
                    manifest.ComputerName,
                    BuildWindowsText(manifest),
                    manifest.Status,
                    BackupStatusText(manifest.Status),
                    files,
                    bytes,
                    HasSuccessfulComponent(manifest, "Drivers"),
                    HasSuccessfulComponent(manifest, "Registry"),
                    HasSuccessfulComponent(manifest, "Configuration"),
                    HasSuccessfulComponent(manifest, "Transactions"),
                    manifest.Components.Any(x => x.Id == "RestorePoint" && x.Status == "Success"),
                    manifest.Message ?? string.Empty));
            }
            catch (Exception ex)
            {
                _logger.Warning("Backup-Manifest konnte nicht gelesen werden: " + manifestPath + " – " + ex.Message, "Recovery");
            }
        }

        // Sorted newest first by the CreatedAt value stored in the manifest, not by folder
        // timestamps.
        return result.OrderByDescending(x => x.CreatedAt).ToArray();
    }

    public async Task<OperationResult> CreateSafetyBackupAsync(
        string backupRoot,
        SafetyBackupOptions options,
        IProgress<RecoveryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Rejects the request before any folder is created when all five option flags are false.
        if (!options.Drivers && !options.Registry && !options.WindowsConfiguration && !options.Transactions && !options.RestorePoint)
            return OperationResult.Fail("Es wurde kein Sicherungsbestandteil ausgewählt.");

        string normalizedRoot;
        // EnsureWritableRoot creates the root and probes it with a temporary file. Any failure
        // becomes a Fail result instead of an exception.
        try { normalizedRoot = EnsureWritableRoot(backupRoot); }
        catch (Exception ex) { return OperationResult.Fail("Der Sicherungsordner ist nicht beschreibbar.", ex.Message); }

        var id = Guid.NewGuid();
        // The folder name is a timestamp to the second plus the first eight hex digits of the new
        // GUID. Two backups started in the same second therefore still get different folders.
        var backupFolder = Path.Combine(normalizedRoot, $"MiWinMa-Safety-{DateTime.Now:yyyyMMdd-HHmmss}-{id.ToString("N")[..8]}");
        Directory.CreateDirectory(backupFolder);
        var manifest = CreateManifest(id);
        var manifestPath = Path.Combine(backupFolder, ManifestName);
        // The manifest is written before any component runs, so an interrupted backup folder still
        // carries a manifest that ListBackupsAsync can show.
        await WriteManifestAsync(manifestPath, manifest, cancellationToken);

        // Counts the true flags. Because the all-false case was rejected above, this is 1 to 5.
        // Example: with three selected, the second component starts at Percent(1, 3) = 33.3.
        var componentCount = new[] { options.Drivers, options.Registry, options.WindowsConfiguration, options.Transactions, options.RestorePoint }.Count(x => x);
        var completed = 0;
        var warningCount = 0;
        var successCount = 0;

        // Components run in a fixed order: drivers, registry, configuration, transactions, restore
        // point. After each one the manifest is rewritten with CancellationToken.None, so a
        // cancellation arriving right after a component cannot keep its record from being saved.
        try
        {
            if (options.Drivers)
            {
                progress?.Report(new RecoveryProgress("Treiber sichern", Percent(completed, componentCount), "Drittanbieter-Treiber werden aus dem Windows Driver Store exportiert …"));
                var component = await BackupDriversAsync(backupFolder, cancellationToken);
                manifest.Components.Add(component);
                // CountResult counts a Warning component as both a success and a warning, and a
                // Failed one only as a warning.
                CountResult(component, ref successCount, ref warningCount);
                completed++;
                await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            }

            if (options.Registry)
            {
                progress?.Report(new RecoveryProgress("Registry sichern", Percent(completed, componentCount), "Wichtige System-, Netzwerk-, Autostart- und Software-Konfigurationen werden exportiert …"));
                var component = await BackupRegistryAsync(backupFolder, cancellationToken);
                manifest.Components.Add(component);
                CountResult(component, ref successCount, ref warningCount);
                completed++;
                await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            }

            if (options.WindowsConfiguration)
            {
                progress?.Report(new RecoveryProgress("Windows-Konfiguration sichern", Percent(completed, componentCount), "BCD, Netzwerk, Firewall, Treiberinventar und Programmliste werden dokumentiert …"));
                var component = await BackupWindowsConfigurationAsync(backupFolder, cancellationToken);
                manifest.Components.Add(component);
                CountResult(component, ref successCount, ref warningCount);
                completed++;
                await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            }

            if (options.Transactions)
            {
                progress?.Report(new RecoveryProgress("MiWinMa-Transaktionen sichern", Percent(completed, componentCount), "Recovery- und Transaktionsdaten werden kopiert …"));
                var component = await BackupTransactionsAsync(backupFolder, cancellationToken);
                manifest.Components.Add(component);
                CountResult(component, ref successCount, ref warningCount);
                completed++;
                await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            }

            if (options.RestorePoint)
            {
                progress?.Report(new RecoveryProgress("Wiederherstellungspunkt", Percent(completed, componentCount), "Windows-Systemwiederherstellungspunkt wird angefordert …"));
                // Uses the public CreateRestorePointAsync, which reports failure as Warn. The
                // component therefore becomes Warning, never Failed. It has no RelativePath, so
                // VerifyBackupAsync skips it.
                var result = await CreateRestorePointAsync(progress, cancellationToken);
                var component = new SafetyBackupComponent
                {
                    Id = "RestorePoint",
                    DisplayName = "Windows-Wiederherstellungspunkt",
                    Status = result.IsSuccess ? "Success" : "Warning",
                    Message = result.Message + (string.IsNullOrWhiteSpace(result.Details) ? string.Empty : " " + result.Details)
                };
                manifest.Components.Add(component);
                CountResult(component, ref successCount, ref warningCount);
                completed++;
                await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            }

            // The overall status is Failed only if no component reached at least Warning.
            // Otherwise any warning or failure gives Warning. Example: drivers Success and
            // registry Failed give success 1 and warning 1, so the result is "Warning". A
            // restore-point-only backup that failed also ends as Warning, not Failed.
            manifest.Status = successCount == 0 ? "Failed" : warningCount > 0 ? "Warning" : "Success";
            manifest.Message = manifest.Status switch
            {
                "Success" => "Alle ausgewählten Sicherungsbestandteile wurden erfolgreich erstellt.",
                "Warning" => "Das Sicherheitsbackup wurde erstellt, mindestens ein Bestandteil meldete jedoch eine Warnung.",
                _ => "Kein ausgewählter Sicherungsbestandteil konnte vollständig erstellt werden."
            };
            await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            progress?.Report(new RecoveryProgress("Sicherheitsbackup", 100, manifest.Message));
            _logger.Info($"Sicherheitsbackup erstellt: {backupFolder} ({manifest.Status})", "Recovery");
            return manifest.Status switch
            {
                "Success" => OperationResult.Ok("Sicherheitsbackup erfolgreich erstellt.", backupFolder),
                "Warning" => OperationResult.Warn("Sicherheitsbackup mit Warnungen erstellt.", manifest.Message + "\n" + backupFolder),
                _ => OperationResult.Fail("Sicherheitsbackup konnte nicht vollständig erstellt werden.", backupFolder)
            };
        }
        catch (OperationCanceledException)
        {
            manifest.Status = "Cancelled";
            manifest.Message = "Sicherung wurde abgebrochen. Bereits erzeugte Dateien bleiben zur Diagnose erhalten.";
            await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            manifest.Status = "Failed";
            manifest.Message = ex.Message;
            await WriteManifestAsync(manifestPath, manifest, CancellationToken.None);
            _logger.Error("Sicherheitsbackup fehlgeschlagen.", ex, "Recovery");
            return OperationResult.Fail("Sicherheitsbackup fehlgeschlagen.", ex.Message + "\nTeilbackup: " + backupFolder);
        }
    }

    /// <summary>
    /// Compares what is on disk now with the file counts and sizes recorded in the manifest when
    /// the backup was made. Any mismatch is collected as a problem line instead of stopping the
    /// check.
    /// </summary>
    public async Task<OperationResult> VerifyBackupAsync(
        string backupFolder,
        IProgress<RecoveryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(backupFolder))
            return OperationResult.Fail("Kein Backup ausgewählt.");

        var manifestPath = Path.Combine(backupFolder, ManifestName);
        if (!File.Exists(manifestPath))
            return OperationResult.Fail("MiWinMa-Backupmanifest fehlt.", manifestPath);

        // Read or parse exceptions are not caught here and propagate to the caller.
        var manifest = await ReadManifestAsync(manifestPath, cancellationToken);
        if (manifest is null || !string.Equals(manifest.Format, "MiWinMa-SafetyBackup-v1", StringComparison.OrdinalIgnoreCase))
            return OperationResult.Fail("Backupmanifest ist ungültig oder unbekannt.");

        var problems = new List<string>();
        // Only components with a RelativePath and status Success or Warning are checked. Restore
        // points and Failed components are skipped.
        var components = manifest.Components.Where(x => !string.IsNullOrWhiteSpace(x.RelativePath) && x.Status is "Success" or "Warning").ToArray();
        for (var index = 0; index < components.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var component = components[index];
            // Progress before each component is index * 100 / count. With 3 components that is 0,
            // 33.3 and 66.7, and the final 100 is reported after the loop.
            progress?.Report(new RecoveryProgress("Backup prüfen", components.Length == 0 ? 100 : index * 100.0 / components.Length, component.DisplayName));
            var path = Path.Combine(backupFolder, component.RelativePath);
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                problems.Add($"{component.DisplayName}: Pfad fehlt ({component.RelativePath}).");
                continue;
            }

            // For folders, the recorded values are minimums: extra files or bytes are accepted,
            // and only fewer is reported. Example: FileCount 12 with 11 files found now gives one
            // problem line.
            if (Directory.Exists(path))
            {
                var (files, bytes) = CountFiles(path);
                if (files < component.FileCount)
                    problems.Add($"{component.DisplayName}: nur {files} von mindestens {component.FileCount} Datei(en) vorhanden.");
                if (bytes < component.TotalBytes)
                    problems.Add($"{component.DisplayName}: Datenmenge kleiner als beim Erstellen ({FormatBytes(bytes)} statt {FormatBytes(component.TotalBytes)}). ");
            }
            else
            {
                // A single file is checked only when a positive TotalBytes was recorded, and its
                // length must then match exactly.
                var file = new FileInfo(path);
                if (component.TotalBytes > 0 && file.Length != component.TotalBytes)
                    problems.Add($"{component.DisplayName}: Dateigröße stimmt nicht mehr.");
            }
        }

        progress?.Report(new RecoveryProgress("Backup prüfen", 100, problems.Count == 0 ? "Backupstruktur ist vollständig." : "Unstimmigkeiten gefunden."));
        // On success the details combine the computer name, the Windows text and the creation time
        // formatted with "g" in the current culture.
        return problems.Count == 0
            ? OperationResult.Ok("Backupprüfung erfolgreich.", $"{manifest.ComputerName} · {BuildWindowsText(manifest)} · {manifest.CreatedAt:g}")
            : OperationResult.Fail("Backupprüfung hat Unstimmigkeiten gefunden.", string.Join(Environment.NewLine, problems));
    }

    /// <summary>
    /// Order matters: find the driver folder through the manifest, export the current drivers to a
    /// pre-restore folder, open a transaction with a rollback step, run pnputil, then close the
    /// transaction based on the exit code and output.
    /// </summary>
    public async Task<OperationResult> RestoreDriversAsync(
        string backupFolder,
        IProgress<RecoveryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var manifestPath = Path.Combine(backupFolder, ManifestName);
        // A missing manifest yields null, which falls into the "no usable driver backup" failure
        // below. So does a Drivers component that failed or a folder with no .inf file in any
        // subfolder.
        var manifest = File.Exists(manifestPath) ? await ReadManifestAsync(manifestPath, cancellationToken) : null;
        var driverComponent = manifest?.Components.FirstOrDefault(x => x.Id == "Drivers" && x.Status is "Success" or "Warning");
        var driverDirectory = driverComponent is null ? null : Path.Combine(backupFolder, driverComponent.RelativePath);
        if (driverDirectory is null || !Directory.Exists(driverDirectory) || !Directory.EnumerateFiles(driverDirectory, "*.inf", SearchOption.AllDirectories).Any())
            return OperationResult.Fail("Das ausgewählte Backup enthält kein verwendbares Treiberbackup.");

        // The pre-restore export goes under the application's own Backups path, not into the
        // chosen backup. Its name uses a timestamp plus the full GUID.
        var preRestoreDirectory = Path.Combine(_paths.Backups, "RecoveryPreRestore", $"Drivers-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(preRestoreDirectory);
        progress?.Report(new RecoveryProgress("Aktuelle Treiber sichern", null, "Vor der Wiederherstellung wird der aktuelle Drittanbieter-Driver-Store exportiert …"));
        var preBackup = await RunProcessAsync("pnputil.exe", ["/export-driver", "*", preRestoreDirectory], "Aktuelle Treiber sichern", progress, cancellationToken);
        // The restore stops before any transaction or installation unless this export exits with 0
        // and produced at least one .inf. This ensures a copy of the current drivers exists before
        // anything changes.
        if (preBackup.ExitCode != 0 || !Directory.EnumerateFiles(preRestoreDirectory, "*.inf", SearchOption.AllDirectories).Any())
            return OperationResult.Fail("Treiberwiederherstellung wurde nicht gestartet.", $"Das vorgeschaltete Backup der aktuellen Treiber ist fehlgeschlagen. Exitcode {preBackup.ExitCode}. {CleanOutput(preBackup)}");

        SystemTransaction transaction;
        try
        {
            // The transaction and its step are recorded before pnputil runs. The step's
            // RollbackData marks automatic rollback as unavailable and names both folders.
            // RefreshTransactionsAsync later reads these keys from the last step to build the
            // rollback flag and the hint text.
            transaction = await _transactions.CreateAsync("Treiber aus MiWinMa-Sicherheitsbackup wiederherstellen", cancellationToken);
            await _transactions.AddStepAsync(transaction.Id, new TransactionStep
            {
                Module = "Recovery",
                Action = "RestoreDrivers",
                Description = $"Gesicherte Drittanbieter-Treiber aus '{backupFolder}' wieder in den Driver Store übernehmen und auf passende Geräte anwenden.",
                Risk = RiskLevel.Orange,
                RollbackData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["SourceBackup"] = backupFolder,
                    ["PreRestoreDriverBackup"] = preRestoreDirectory,
                    ["AutomaticRollbackAvailable"] = "false",
                    ["RecoveryNote"] = "PnPUtil erzwingt keinen niedriger gerankten Treiber. Das vor der Wiederherstellung erzeugte Driver-Store-Backup bleibt für eine manuelle Rückkehr erhalten."
                }
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            // Reaching this point means nothing has been installed yet. The pre-restore export
            // folder stays on disk.
            return OperationResult.Fail("Treiberwiederherstellung wurde nicht gestartet.", "Transaktionssicherung fehlgeschlagen: " + ex.Message);
        }

        try
        {
            progress?.Report(new RecoveryProgress("Treiber wiederherstellen", null, "Treiberpakete werden geprüft und nur auf passende Geräte angewendet …"));
            // The working directory is the backup's driver folder, so the relative "*.inf" with
            // /subdirs is resolved inside that tree.
            var result = await RunProcessAsync("pnputil.exe", ["/add-driver", "*.inf", "/subdirs", "/install"], "Treiber wiederherstellen", progress, cancellationToken, driverDirectory);
            // Exit codes 0 and 3010 are both accepted. Any other code marks the transaction as
            // failed.
            if (result.ExitCode != 0 && result.ExitCode != 3010)
            {
                await _transactions.FailAsync(transaction.Id, $"PnPUtil meldete Exitcode {result.ExitCode}.");
                return OperationResult.Fail("Treiber konnten nicht vollständig wiederhergestellt werden.", CleanOutput(result), true);
            }

            // A restart is reported when the exit code is 3010 or when the output contains a
            // restart phrase, even if the exit code is 0. In that case the transaction is marked
            // as pending reboot instead of completed.
            if (result.ExitCode == 3010 || OutputMentionsRestart(result))
            {
                await _transactions.MarkPendingRebootAsync(transaction.Id, "Treiberwiederherstellung abgeschlossen; Windows meldet einen erforderlichen Neustart.");
                return OperationResult.Restart("Treiberwiederherstellung abgeschlossen. Ein Neustart ist erforderlich.", CleanOutput(result), true);
            }

            await _transactions.CompleteAsync(transaction.Id, "Treiberwiederherstellung ohne angeforderten Neustart abgeschlossen.");
            return OperationResult.Ok("Treiberwiederherstellung abgeschlossen.", CleanOutput(result));
        }
        catch (OperationCanceledException)
        {
            await _transactions.FailAsync(transaction.Id, "Treiberwiederherstellung wurde abgebrochen.");
            throw;
        }
        catch (Exception ex)
        {
            await _transactions.FailAsync(transaction.Id, ex.Message);
            return OperationResult.Fail("Treiberwiederherstellung fehlgeschlagen.", ex.Message, true);
        }
    }

    /// <summary>
    /// The restore point description goes to PowerShell through an environment variable, so it is
    /// read as data and never parsed as part of the script text.
    /// </summary>
    public async Task<OperationResult> CreateRestorePointAsync(IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(new RecoveryProgress("Wiederherstellungspunkt", null, "Windows-Systemwiederherstellungspunkt wird erstellt …"));
        var description = $"MiWinMa Safety {DateTime.Now:yyyy-MM-dd HH:mm}";
        // The script forces UTF-8 output to match the UTF-8 decoding in RunPowerShellAsync. With
        // ErrorActionPreference set to Stop, a failing Checkpoint-Computer ends the script before
        // the marker is written.
        var script =
            "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
            "$ErrorActionPreference='Stop'; " +
            "Checkpoint-Computer -Description $env:MIWINMA_RP_NAME -RestorePointType MODIFY_SETTINGS; " +
            "Write-Output 'MiWinMaRestorePointCreated'";
        var result = await RunPowerShellAsync(script, new Dictionary<string, string> { ["MIWINMA_RP_NAME"] = description }, cancellationToken);
        // Success requires both exit code 0 and the marker in stdout. The exit code alone is not
        // trusted.
        if (result.ExitCode == 0 && result.StdOut.Contains("MiWinMaRestorePointCreated", StringComparison.OrdinalIgnoreCase))
            return OperationResult.Ok("Windows-Wiederherstellungspunkt wurde erstellt.", description);

        // Failure is returned as Warn, not Fail. When the tool printed nothing, a fixed
        // explanatory text replaces the output.
        var output = CleanOutput(result);
        return OperationResult.Warn(
            "Windows-Wiederherstellungspunkt konnte nicht erstellt werden.",
            string.IsNullOrWhiteSpace(output)
                ? "Der Systemschutz ist möglicherweise deaktiviert oder Windows hat bereits innerhalb der zulässigen Zeit einen Wiederherstellungspunkt erstellt."
                : output);
    }

    /// <summary>
    /// Reduces the target to a drive root or a UNC share, rejects the drive that holds the Windows
    /// folder, and then runs wbadmin.
    /// </summary>
    public async Task<OperationResult> CreateSystemImageAsync(string selectedTargetPath, IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        string normalizedTarget;
        try { normalizedTarget = NormalizeWbadminTarget(selectedTargetPath); }
        catch (Exception ex) { return OperationResult.Fail("Ungültiges Ziel für das Windows-Systemabbild.", ex.Message); }

        // UNC targets skip the system-drive check. Example: with Windows in C:\Windows the root is
        // "C:\". A selection of "c:\Images" normalizes to "c:", which equals "C:" ignoring case,
        // so it is rejected.
        if (!normalizedTarget.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Falls back to "C:\" if no root can be read from the Windows folder path.
            var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
            if (string.Equals(normalizedTarget.TrimEnd('\\'), systemRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return OperationResult.Fail("Das Systemabbild darf nicht auf dem Windows-Systemlaufwerk gespeichert werden.", normalizedTarget);
        }

        progress?.Report(new RecoveryProgress("Windows-Systemabbild", null, "Windows erstellt eine VSS-Sicherung der kritischen Systemvolumes nach " + normalizedTarget + ". Dieser Vorgang kann lange dauern …"));
        // Backs up all critical volumes and the system state as a VSS copy. "-quiet" suppresses
        // the confirmation prompt, which is required because no input is redirected. Only exit
        // code 0 counts as success.
        var result = await RunProcessAsync(
            "wbadmin.exe",
            ["start", "backup", "-backupTarget:" + normalizedTarget, "-allCritical", "-systemState", "-vssCopy", "-quiet"],
            "Windows-Systemabbild",
            progress,
            cancellationToken);

        if (result.ExitCode == 0)
            return OperationResult.Ok("Windows-Systemabbild wurde erfolgreich erstellt.", "Ziel: " + normalizedTarget);

        return OperationResult.Fail("Windows-Systemabbild konnte nicht erstellt werden.", $"Exitcode {result.ExitCode}. {CleanOutput(result)}");
    }

    public async Task<IReadOnlyList<RecoveryTransactionInfo>> RefreshTransactionsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Lets the boot safety service check pending boots first. It gets a callback that runs
            // the technical boot check and returns only its Passed flag. A failure here is logged
            // and does not stop the listing.
            await _bootSafety.ObservePendingBootsAsync(async ct => (await RunTechnicalBootCheckAsync(ct)).Passed, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Warning("Automatische Boot-Beobachtung konnte nicht abgeschlossen werden: " + ex.Message, "Recovery");
        }

        var result = new List<RecoveryTransactionInfo>();
        // Returns an empty list when the directory is missing, after the observation step has
        // already run.
        if (!Directory.Exists(_paths.Transactions))
            return result;

        foreach (var file in Directory.EnumerateFiles(_paths.Transactions, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var json = await File.ReadAllTextAsync(file, cancellationToken);
                // Deserialized with the same options as manifests. A file that throws is logged
                // and skipped; one that yields null is skipped silently.
                var transaction = JsonSerializer.Deserialize<SystemTransaction>(json, _jsonOptions);
                if (transaction is null) continue;
                // Only the last step supplies module, action, risk and hint. With no steps these
                // show "-" and the "no recovery metadata" hint.
                var lastStep = transaction.Steps.LastOrDefault();
                // True only when the key exists and parses as true. A missing key, an unparsable
                // value or "false" all give false; the driver restore step writes "false".
                var automaticRollback = lastStep?.RollbackData.TryGetValue("AutomaticRollbackAvailable", out var automaticText) == true && bool.TryParse(automaticText, out var parsed) && parsed;
                var recoveryHint = ReadRecoveryHint(lastStep);
                result.Add(new RecoveryTransactionInfo(
                    transaction.Id,
                    transaction.CreatedAt,
                    transaction.UpdatedAt,
                    transaction.Title,
                    transaction.Status,
                    TransactionStatusText(transaction.Status),
                    lastStep?.Module ?? "-",
                    lastStep?.Action ?? "-",
                    lastStep?.Risk.ToString() ?? "-",
                    transaction.LastMessage ?? string.Empty,
                    transaction.Status == TransactionStatus.AwaitingUserConfirmation && transaction.TechnicalBootCheckPassed,
                    transaction.Status is TransactionStatus.Prepared
                        or TransactionStatus.PendingReboot
                        or TransactionStatus.BootObserved
                        or TransactionStatus.AwaitingUserConfirmation
                        or TransactionStatus.Failed,
                    automaticRollback,
                    recoveryHint));
            }
            catch (Exception ex)
            {
                _logger.Warning($"Transaktionsdatei konnte nicht gelesen werden: {file} – {ex.Message}", "Recovery");
            }
        }

        // Sorted with the most recently updated transaction first.
        return result.OrderByDescending(x => x.UpdatedAt).ToArray();
    }

    /// <summary>
    /// Runs on the thread pool. It checks the Windows folder, kernel32.dll, three system processes
    /// and a build value in the registry, and passes only if every check passes.
    /// </summary>
    public Task<BootHealthResult> RunTechnicalBootCheckAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var checks = new List<(string Name, bool Passed, string Details)>();
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            checks.Add(("Windows-Verzeichnis", Directory.Exists(windows), windows));
            var kernel32 = Path.Combine(Environment.SystemDirectory, "kernel32.dll");
            checks.Add(("System32/kernel32.dll", File.Exists(kernel32), kernel32));

            foreach (var processName in new[] { "winlogon", "services", "lsass" })
            {
                cancellationToken.ThrowIfCancellationRequested();
                var running = false;
                // An exception while looking up a process counts as "not running" instead of
                // ending the check.
                try { running = Process.GetProcessesByName(processName).Length > 0; }
                catch { running = false; }
                checks.Add(("Prozess " + processName + ".exe", running, running ? "läuft" : "nicht gefunden"));
            }

            bool registryReadable;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
                // The key is readable if either build value is present. A missing key gives null
                // and counts as not readable.
                registryReadable = key?.GetValue("CurrentBuildNumber") is not null || key?.GetValue("CurrentBuild") is not null;
            }
            catch
            {
                registryReadable = false;
            }
            checks.Add(("Windows-Registry", registryReadable, registryReadable ? "lesbar" : "nicht lesbar"));

            var passed = checks.All(x => x.Passed);
            // Details list one line per check, marked OK or FEHLER, in the order the checks were
            // added.
            var details = string.Join(Environment.NewLine, checks.Select(x => $"{(x.Passed ? "OK" : "FEHLER")} – {x.Name}: {x.Details}"));
            return new BootHealthResult(passed, passed ? "Technische Startprüfung bestanden. Die Benutzerbestätigung kann erfolgen." : "Technische Startprüfung ist nicht vollständig bestanden.", details);
        }, cancellationToken);
    }

    /// <summary>
    /// Every exception from the transaction service, cancellation included, is turned into a Fail
    /// result.
    /// </summary>
    public async Task<OperationResult> ConfirmTransactionAsync(Guid transactionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var transaction = await _transactions.ConfirmByUserAsync(transactionId, cancellationToken);
            return OperationResult.Ok("Transaktion bestätigt.", transaction.LastMessage);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("Transaktion konnte nicht bestätigt werden.", ex.Message);
        }
    }

    /// <summary>
    /// Only records the request through the transaction service. Even on success it returns Warn,
    /// because no rollback is carried out here.
    /// </summary>
    public async Task<OperationResult> RequestRollbackAsync(Guid transactionId, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            var transaction = await _transactions.RequestRollbackAsync(transactionId, reason, cancellationToken);
            return OperationResult.Warn(
                "Rollback-Anforderung wurde protokolliert.",
                "MiWinMa führt keinen universellen Blind-Rollback aus. Die Transaktion bleibt mit allen Sicherungsdaten markiert, bis der passende Recovery-Weg ausgeführt wurde. " + transaction.LastMessage);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("Rollback-Anforderung konnte nicht gespeichert werden.", ex.Message);
        }
    }

    public OperationResult OpenBackupFolder(string path)
    {
        return OpenShellPath(path, "Backup-Ordner");
    }

    public OperationResult OpenSystemRestore()
    {
        return OpenShellExecutable("rstrui.exe", "Windows-Systemwiederherstellung");
    }

    public OperationResult OpenSystemProtection()
    {
        return OpenShellExecutable("SystemPropertiesProtection.exe", "Windows-Systemschutz");
    }

    public OperationResult OpenRecoverySettings()
    {
        // OpenShellPath skips its existence check for ms-settings: URIs, so this URI goes straight
        // to the shell.
        return OpenShellPath("ms-settings:recovery", "Windows-Wiederherstellungsoptionen");
    }

    /// <summary>
    /// Success requires exit code 0 and at least one .inf file; this component has no Warning
    /// state. Files and bytes are counted even when the export failed.
    /// </summary>
    private async Task<SafetyBackupComponent> BackupDriversAsync(string backupFolder, CancellationToken cancellationToken)
    {
        var relative = "Drivers";
        var target = Path.Combine(backupFolder, relative);
        Directory.CreateDirectory(target);
        var result = await RunProcessAsync("pnputil.exe", ["/export-driver", "*", target], "Treiber sichern", null, cancellationToken);
        var (files, bytes) = CountFiles(target);
        var hasInf = Directory.EnumerateFiles(target, "*.inf", SearchOption.AllDirectories).Any();
        // Example: exit code 0 but no .inf in the folder gives "Failed", and the message then
        // shows the PnPUtil exit code and output.
        var status = result.ExitCode == 0 && hasInf ? "Success" : "Failed";
        return new SafetyBackupComponent
        {
            Id = "Drivers",
            DisplayName = "Drittanbieter-Treiber",
            Status = status,
            RelativePath = relative,
            FileCount = files,
            TotalBytes = bytes,
            Message = status == "Success" ? $"{files} Datei(en), {FormatBytes(bytes)}" : $"PnPUtil Exitcode {result.ExitCode}: {CleanOutput(result)}"
        };
    }

    private async Task<SafetyBackupComponent> BackupRegistryAsync(string backupFolder, CancellationToken cancellationToken)
    {
        var relative = "Registry";
        var target = Path.Combine(backupFolder, relative);
        Directory.CreateDirectory(target);

        // Eight fixed pairs of key and target file. "/y" overwrites an existing file of the same
        // name without asking.
        var exports = new[]
        {
            (@"HKLM\SYSTEM\CurrentControlSet\Services", "Services.reg"),
            (@"HKLM\SYSTEM\CurrentControlSet\Control\Class", "DeviceClasses.reg"),
            (@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Uninstall-x64.reg"),
            (@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "Uninstall-x86.reg"),
            (@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Startup-Machine.reg"),
            (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", "Startup-User.reg"),
            (@"HKLM\SOFTWARE\Policies", "Policies-Machine.reg"),
            (@"HKCU\Software\Policies", "Policies-User.reg")
        };

        var warnings = new List<string>();
        foreach (var (key, fileName) in exports)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = Path.Combine(target, fileName);
            var result = await RunProcessAsync("reg.exe", ["export", key, file, "/y"], "Registry sichern", null, cancellationToken);
            // A failed export only adds a warning. Example: one nonzero export with seven files
            // present gives status Warning and a message naming that key and its exit code. The
            // status is Failed only when no file exists at all.
            if (result.ExitCode != 0)
                warnings.Add($"{key}: Exitcode {result.ExitCode}");
        }

        var (files, bytes) = CountFiles(target);
        return new SafetyBackupComponent
        {
            Id = "Registry",
            DisplayName = "Registry-Konfiguration",
            Status = files == 0 ? "Failed" : warnings.Count == 0 ? "Success" : "Warning",
            RelativePath = relative,
            FileCount = files,
            TotalBytes = bytes,
            Message = warnings.Count == 0 ? $"{files} Registry-Export(e)" : string.Join("; ", warnings)
        };
    }

    /// <summary>
    /// Runs several Windows tools in sequence. Only bcdedit, the netsh interface dump, the firewall
    /// export and winget can add warnings; the ipconfig, pnputil and reagentc outputs are written
    /// whatever their exit codes.
    /// </summary>
    private async Task<SafetyBackupComponent> BackupWindowsConfigurationAsync(string backupFolder, CancellationToken cancellationToken)
    {
        var relative = "Configuration";
        var target = Path.Combine(backupFolder, relative);
        Directory.CreateDirectory(target);
        var warnings = new List<string>();

        var bcd = Path.Combine(target, "BCD");
        var bcdResult = await RunProcessAsync("bcdedit.exe", ["/export", bcd], "BCD sichern", null, cancellationToken);
        if (bcdResult.ExitCode != 0) warnings.Add($"BCD: Exitcode {bcdResult.ExitCode}");

        var netshDump = await RunProcessAsync("netsh.exe", ["interface", "dump"], "Netzwerk sichern", null, cancellationToken);
        // The captured stdout is written even when the dump fails, so the file may be empty or
        // partial.
        await File.WriteAllTextAsync(Path.Combine(target, "Network-Interfaces.txt"), netshDump.StdOut, cancellationToken);
        if (netshDump.ExitCode != 0) warnings.Add($"Netzwerkdump: Exitcode {netshDump.ExitCode}");

        var ipconfig = await RunProcessAsync("ipconfig.exe", ["/all"], "Netzwerk dokumentieren", null, cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(target, "IPConfig.txt"), ipconfig.StdOut, cancellationToken);

        var firewall = Path.Combine(target, "Firewall.wfw");
        var firewallResult = await RunProcessAsync("netsh.exe", ["advfirewall", "export", firewall], "Firewall sichern", null, cancellationToken);
        if (firewallResult.ExitCode != 0) warnings.Add($"Firewall: Exitcode {firewallResult.ExitCode}");

        var drivers = await RunProcessAsync("pnputil.exe", ["/enum-drivers", "/files"], "Treiberinventar", null, cancellationToken);
        // Both streams are stored, so error text from the tool is kept next to its output.
        await File.WriteAllTextAsync(Path.Combine(target, "DriverStore.txt"), drivers.StdOut + Environment.NewLine + drivers.StdErr, cancellationToken);

        var winre = await RunProcessAsync("reagentc.exe", ["/info"], "WinRE dokumentieren", null, cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(target, "WinRE.txt"), winre.StdOut + Environment.NewLine + winre.StdErr, cancellationToken);

        var appsPath = Path.Combine(target, "WinGet-Apps.json");
        // winget may be unavailable, so an exception from starting it is caught and recorded as a
        // warning. A nonzero exit code deletes the possibly partial export file.
        try
        {
            var winget = await RunProcessAsync("winget.exe", ["export", "-o", appsPath, "--include-versions", "--accept-source-agreements"], "Programmliste sichern", null, cancellationToken);
            if (winget.ExitCode != 0)
            {
                warnings.Add("WinGet-Programmliste konnte nicht vollständig exportiert werden.");
                TryDeleteFile(appsPath);
            }
        }
        catch (Exception ex)
        {
            warnings.Add("WinGet-Programmliste nicht verfügbar: " + ex.Message);
        }

        var (files, bytes) = CountFiles(target);
        return new SafetyBackupComponent
        {
            Id = "Configuration",
            DisplayName = "Windows-Konfiguration",
            Status = files == 0 ? "Failed" : warnings.Count == 0 ? "Success" : "Warning",
            RelativePath = relative,
            FileCount = files,
            TotalBytes = bytes,
            Message = warnings.Count == 0 ? $"{files} Konfigurationsdatei(en)" : string.Join("; ", warnings)
        };
    }

    /// <summary>
    /// Copies the transaction JSON files and the ten most recently written .log files into a Logs
    /// subfolder. Copy failures for single files become warnings. The status is never Failed, even
    /// with no files.
    /// </summary>
    private async Task<SafetyBackupComponent> BackupTransactionsAsync(string backupFolder, CancellationToken cancellationToken)
    {
        var relative = "MiWinMa-Transactions";
        var target = Path.Combine(backupFolder, relative);
        Directory.CreateDirectory(target);
        var warnings = new List<string>();

        if (Directory.Exists(_paths.Transactions))
        {
            foreach (var file in Directory.EnumerateFiles(_paths.Transactions, "*.json"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try { File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true); }
                catch (Exception ex) { warnings.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
        }

        var logsTarget = Path.Combine(target, "Logs");
        Directory.CreateDirectory(logsTarget);
        if (Directory.Exists(_paths.Logs))
        {
            // Ordering by last write time in UTC and taking ten keeps the newest logs and drops
            // older ones.
            foreach (var file in Directory.EnumerateFiles(_paths.Logs, "*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(10))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try { File.Copy(file, Path.Combine(logsTarget, Path.GetFileName(file)), true); }
                catch (Exception ex) { warnings.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
        }

        // Counted recursively, so the Logs subfolder is included in the totals.
        var (files, bytes) = CountFiles(target);
        await Task.CompletedTask;
        return new SafetyBackupComponent
        {
            Id = "Transactions",
            DisplayName = "MiWinMa-Transaktionen & Logs",
            Status = warnings.Count == 0 ? "Success" : "Warning",
            RelativePath = relative,
            FileCount = files,
            TotalBytes = bytes,
            Message = warnings.Count == 0 ? $"{files} Datei(en)" : string.Join("; ", warnings)
        };
    }

    /// <summary>
    /// Fills only the identity fields. Components, Status and Message start with whatever the
    /// manifest type provides, and CreateSafetyBackupAsync sets them later.
    /// </summary>
    private SafetyBackupManifest CreateManifest(Guid id)
    {
        var (product, version, build) = ReadWindowsIdentity();
        return new SafetyBackupManifest
        {
            Id = id,
            CreatedAt = DateTimeOffset.Now,
            ComputerName = Environment.MachineName,
            WindowsProduct = product,
            WindowsVersion = version,
            WindowsBuild = build,
            Architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86"
        };
    }

    /// <summary>
    /// Reads product, display version and build from the registry, preferring CurrentBuildNumber
    /// over CurrentBuild. Build 22000 or higher renames a "Windows 10" product: "Windows 10 Pro"
    /// with build "22631" becomes "Windows 11 Pro", while build "19045" stays unchanged.
    /// </summary>
    private static (string Product, string Version, string Build) ReadWindowsIdentity()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
            var product = key?.GetValue("ProductName")?.ToString() ?? "Windows";
            var display = key?.GetValue("DisplayVersion")?.ToString() ?? string.Empty;
            var build = key?.GetValue("CurrentBuildNumber")?.ToString() ?? key?.GetValue("CurrentBuild")?.ToString() ?? string.Empty;
            if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000 && product.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
                product = product.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
            return (product, display, build);
        }
        catch
        {
            // Any exception falls back to "Windows", an empty version and the build of the running
            // OS.
            return ("Windows", string.Empty, Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Exceptions from reading or parsing propagate. ListBackupsAsync catches them, while
    /// VerifyBackupAsync and RestoreDriversAsync let them reach their callers.
    /// </summary>
    private async Task<SafetyBackupManifest?> ReadManifestAsync(string path, CancellationToken cancellationToken)
    {
        var json = await File.ReadAllTextAsync(path, cancellationToken);
        return JsonSerializer.Deserialize<SafetyBackupManifest>(json, _jsonOptions);
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the manifest, so an interrupted write leaves
    /// the previous manifest in place instead of a truncated one.
    /// </summary>
    private async Task WriteManifestAsync(string path, SafetyBackupManifest manifest, CancellationToken cancellationToken)
    {
        var temp = path + ".tmp";
        var json = JsonSerializer.Serialize(manifest, _jsonOptions);
        await File.WriteAllTextAsync(temp, json, cancellationToken);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Any status other than Success or Warning, such as Failed or an unexpected value, only
    /// increments warningCount.
    /// </summary>
    private static void CountResult(SafetyBackupComponent component, ref int successCount, ref int warningCount)
    {
        if (component.Status == "Success") { successCount++; return; }
        if (component.Status == "Warning") { successCount++; warningCount++; return; }
        warningCount++;
    }

    /// <summary>
    /// The status and the non-blank RelativePath must belong to the same component with the given
    /// Id.
    /// </summary>
    private static bool HasSuccessfulComponent(SafetyBackupManifest manifest, string id)
    {
        return manifest.Components.Any(x => x.Id == id && x.Status is "Success" or "Warning" && !string.IsNullOrWhiteSpace(x.RelativePath));
    }

    /// <summary>
    /// Joins the non-blank parts with " · ". Example: "Windows 11 Pro", "23H2" and build "22631"
    /// give "Windows 11 Pro · 23H2 · Build 22631". An empty build is left out entirely, not shown
    /// as "Build ".
    /// </summary>
    private static string BuildWindowsText(SafetyBackupManifest manifest)
    {
        var items = new[] { manifest.WindowsProduct, manifest.WindowsVersion, string.IsNullOrWhiteSpace(manifest.WindowsBuild) ? null : "Build " + manifest.WindowsBuild }
            .Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join(" · ", items);
    }

    /// <summary>
    /// Unknown status values are shown unchanged.
    /// </summary>
    private static string BackupStatusText(string status)
    {
        return status switch
        {
            "Success" => "Vollständig",
            "Warning" => "Mit Warnungen",
            "Failed" => "Fehlgeschlagen",
            "Cancelled" => "Abgebrochen",
            "InProgress" => "Unvollständig",
            _ => status
        };
    }

    /// <summary>
    /// A total of zero or less yields 0 instead of dividing by zero.
    /// </summary>
    private static double Percent(int completed, int total) => total <= 0 ? 0 : completed * 100.0 / total;

    /// <summary>
    /// A blank path throws ArgumentException. Other failures from creating the folder or writing or
    /// deleting the probe file propagate to the caller. The random file name avoids colliding with
    /// existing files.
    /// </summary>
    private static string EnsureWritableRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Kein Sicherungsordner angegeben.");
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(fullPath);
        var probe = Path.Combine(fullPath, $".miwinma-write-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
        return fullPath;
    }

    /// <summary>
    /// Walks the folder recursively; a missing folder gives (0, 0). Errors while reading a file's
    /// size are ignored. Because the count is raised before Length is read, such a file still
    /// counts with zero bytes.
    /// </summary>
    private static (int Files, long Bytes) CountFiles(string path)
    {
        if (!Directory.Exists(path)) return (0, 0);
        var files = 0;
        long bytes = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                var info = new FileInfo(file);
                files++;
                bytes += info.Length;
            }
            catch { }
        }
        return (files, bytes);
    }

    /// <summary>
    /// Uses binary units. Example: 1536 bytes gives 1536 / 1024 = 1.5, shown as "1.5 KB" or "1,5
    /// KB" depending on the current culture, because the interpolation formats with that culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L) return $"{bytes / 1024d / 1024d / 1024d:0.00} GB";
        if (bytes >= 1024L * 1024L) return $"{bytes / 1024d / 1024d:0.0} MB";
        if (bytes >= 1024L) return $"{bytes / 1024d:0.0} KB";
        return $"{bytes} B";
    }


    /// <summary>
    /// A UNC path is kept apart from surrounding spaces and trailing backslashes. A local path is
    /// resolved against the current directory and reduced to its root. Example: "D:\Images\Sys"
    /// becomes "D:".
    /// </summary>
    private static string NormalizeWbadminTarget(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Kein Ziel ausgewählt.");

        var value = path.Trim();
        if (value.StartsWith(@"\\", StringComparison.Ordinal))
            return value.TrimEnd('\\');

        var root = Path.GetPathRoot(Path.GetFullPath(value));
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Laufwerksziel konnte nicht bestimmt werden.");

        return root.TrimEnd('\\');
    }

    /// <summary>
    /// Enum values without a mapping are shown by their name.
    /// </summary>
    private static string TransactionStatusText(TransactionStatus status)
    {
        return status switch
        {
            TransactionStatus.Prepared => "Vorbereitet",
            TransactionStatus.Completed => "Abgeschlossen",
            TransactionStatus.PendingReboot => "Neustart ausstehend",
            TransactionStatus.BootObserved => "Start beobachtet – Prüfung offen",
            TransactionStatus.AwaitingUserConfirmation => "Technisch geprüft – Bestätigung offen",
            TransactionStatus.Confirmed => "Bestätigt",
            TransactionStatus.RollbackRequested => "Rollback angefordert",
            TransactionStatus.RolledBack => "Zurückgesetzt",
            TransactionStatus.Failed => "Fehlgeschlagen",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// The priority order is an explicit RecoveryNote, then RollbackHint, then a fixed text when
    /// the automatic rollback flag is explicitly false, and finally a generic text.
    /// </summary>
    private static string ReadRecoveryHint(TransactionStep? step)
    {
        if (step is null)
            return "Keine Recovery-Metadaten vorhanden.";

        if (step.RollbackData.TryGetValue("RecoveryNote", out var note) && !string.IsNullOrWhiteSpace(note))
            return note;

        if (step.RollbackData.TryGetValue("RollbackHint", out var hint) && !string.IsNullOrWhiteSpace(hint))
            return hint;

        if (step.RollbackData.TryGetValue("AutomaticRollbackAvailable", out var flag) && bool.TryParse(flag, out var parsed) && !parsed)
            return "Für diese Aktion ist kein universeller automatischer Rollback hinterlegt. Die Sicherungsdaten dienen der gezielten Recovery.";

        return "Sicherungs- und Rollbackdaten sind in der Transaktion protokolliert.";
    }

    private static OperationResult OpenShellPath(string path, string label)
    {
        try
        {
            // Files and folders must exist before they are opened; ms-settings: URIs are exempt
            // from this check.
            if (!path.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(path) && !File.Exists(path))
                return OperationResult.Fail(label + " wurde nicht gefunden.", path);

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return OperationResult.Ok(label + " geöffnet.");
        }
        catch (Exception ex)
        {
            return OperationResult.Fail(label + " konnte nicht geöffnet werden.", ex.Message);
        }
    }

    private static OperationResult OpenShellExecutable(string executable, string label)
    {
        try
        {
            // No existence check here: the shell resolves the executable name, and a failure to
            // start becomes a Fail result.
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            return OperationResult.Ok(label + " geöffnet.");
        }
        catch (Exception ex)
        {
            return OperationResult.Fail(label + " konnte nicht geöffnet werden.", ex.Message);
        }
    }

    /// <summary>
    /// Combines both streams, lowercases them and searches ordinally for four fixed phrases, three
    /// in English and one in German.
    /// </summary>
    private static bool OutputMentionsRestart(ProcessResult result)
    {
        var text = (result.StdOut + " " + result.StdErr).ToLowerInvariant();
        return text.Contains("restart required", StringComparison.Ordinal)
            || text.Contains("restart is required", StringComparison.Ordinal)
            || text.Contains("reboot required", StringComparison.Ordinal)
            || text.Contains("neustart erforderlich", StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins trimmed stdout and stderr, skipping blank ones, and keeps only the last 6000
    /// characters. Example: 10000 characters keep positions 4000 to 9999. With no output at all,
    /// the exit code text is returned instead.
    /// </summary>
    private static string CleanOutput(ProcessResult result)
    {
        var output = string.Join(Environment.NewLine, new[] { result.StdOut.Trim(), result.StdErr.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (output.Length > 6000)
            output = output[^6000..];
        return string.IsNullOrWhiteSpace(output) ? $"Exitcode {result.ExitCode}" : output;
    }

    /// <summary>
    /// Deletion errors are ignored, because the caller only tries to remove a partial export.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Decodes output with the OEM code page of the current culture. Registering the code pages
    /// provider makes such code pages available to Encoding.GetEncoding on .NET. Each argument goes
    /// through ArgumentList, so it is quoted on its own.
    /// </summary>
    private static async Task<ProcessResult> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string phase,
        IProgress<RecoveryProgress>? progress,
        CancellationToken cancellationToken,
        string? workingDirectory = null)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
            CreateNoWindow = true,
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ? string.Empty : workingDirectory
        };
        foreach (var item in arguments)
            psi.ArgumentList.Add(item);

        using var process = new Process { StartInfo = psi };
        if (!process.Start())
            throw new InvalidOperationException(fileName + " konnte nicht gestartet werden.");

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Both streams are drained at the same time while the process runs, so a full output pipe
        // cannot block the child process.
        var stdoutTask = PumpAsync(process.StandardOutput, stdout, phase, progress, cancellationToken);
        var stderrTask = PumpAsync(process.StandardError, stderr, phase, progress, cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            // The process exit is awaited first and then both readers, so every line has been
            // captured before the result is built.
            await Task.WhenAll(stdoutTask, stderrTask);
            return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed, ignoring errors, and the exception
            // is rethrown.
            try { if (!process.HasExited) process.Kill(true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads line by line, keeps every line including blank ones, and reports each non-blank line
    /// as progress. The percent comes from the first "N%" pattern in the line, and is null when
    /// there is none.
    /// </summary>
    private static async Task PumpAsync(StreamReader reader, StringBuilder sink, string phase, IProgress<RecoveryProgress>? progress, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null) break;
            sink.AppendLine(line);
            if (!string.IsNullOrWhiteSpace(line))
            {
                double? percent = null;
                // Matches one to three digits not preceded by a digit, an optional fraction with
                // "." or ",", optional spaces and "%". Example: "45,7 %" gives 45. "250%" is
                // clamped to 100. "1234%" does not match, because the lookbehind rejects starting
                // inside the digits.
                var match = Regex.Match(line, @"(?<!\d)(\d{1,3})(?:[\.,]\d+)?\s*%");
                if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    percent = Math.Clamp(value, 0, 100);
                progress?.Report(new RecoveryProgress(phase, percent, line.Trim()));
            }
        }
    }

    /// <summary>
    /// Runs the script without a profile and non-interactively. The given variables are added to
    /// the inherited environment of the child process. Both streams are read to the end at the same
    /// time, decoded as UTF-8, with no line-by-line progress.
    /// </summary>
    private static async Task<ProcessResult> RunPowerShellAsync(string script, IReadOnlyDictionary<string, string> environment, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(script);
        foreach (var item in environment)
            psi.Environment[item.Key] = item.Value;

        using var process = new Process { StartInfo = psi };
        if (!process.Start()) throw new InvalidOperationException("PowerShell konnte nicht gestartet werden.");
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            return new ProcessResult(process.ExitCode, await stdout, await stderr);
        }
        catch (OperationCanceledException)
        {
            // As in RunProcessAsync, cancellation kills the process tree and rethrows the
            // exception.
            try { if (!process.HasExited) process.Kill(true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Holds the exit code and the full captured text of both streams.
    /// </summary>
    private sealed record ProcessResult(int ExitCode, string StdOut, string StdErr);
}
