/*
 * Diagnoses the Windows Update services and caches and offers two repairs: restarting the services
 * and rebuilding the cache. One PowerShell Win32_Service query supplies the service state, which
 * is parsed into a fixed list with one entry per diagnosed name. BuildReport grades that list
 * together with the folder sizes and two reboot-pending registry keys. ResetUpdateCacheAsync saves
 * a diagnosis as a JSON snapshot, opens a transaction, stops the services and renames
 * SoftwareDistribution and catroot2 to timestamped copies. It then starts the stopped services
 * again. Both repairs fail at once without administrator rights.
 */
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Processes;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Repair;

/// <summary>
/// Reads the update services through PowerShell (Win32_Service), measures the update caches and
/// restarts or stops the services with the PowerShell service cmdlets, never touching their start
/// mode.
/// </summary>
public sealed class WindowsUpdateRepairService : IWindowsUpdateRepairService
{
    /// <summary>
    /// The services the diagnosis reports.
    /// </summary>
    private static readonly string[] DiagnosedServices = ["wuauserv", "bits", "cryptsvc", "msiserver", "usosvc"];

    /// <summary>
    /// The services the page names for restart and cache rebuild (Windows Update, BITS,
    /// Kryptografiedienste), in stop order.
    /// </summary>
    private static readonly string[] RestartedServices = ["wuauserv", "bits", "cryptsvc"];

    /// <summary>
    /// Resolved once per process from the Windows folder; catroot2 below comes from the System
    /// folder.
    /// </summary>
    private static readonly string SoftwareDistribution =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution");

    private static readonly string Catroot2 =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "catroot2");

    private readonly IPrivilegeService _privileges;
    private readonly ITransactionService _transactions;
    private readonly IAppLogger _logger;
    private readonly string _backupFolder;

    public WindowsUpdateRepairService(
        IPrivilegeService privileges,
        ITransactionService transactions,
        AppPaths paths,
        IAppLogger logger)
    {
        _privileges = privileges;
        _transactions = transactions;
        _logger = logger;
        // Cache snapshots go to the WindowsUpdate subfolder of the application's backup folder.
        _backupFolder = Path.Combine(paths.Backups, "WindowsUpdate");
    }

    /// <summary>
    /// Progress goes 0, 50, 100. A pending reboot means only that either registry key exists; their
    /// values are not read.
    /// </summary>
    public async Task<WindowsUpdateHealthReport> DiagnoseAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new WindowsRepairProgress("Update-Dienste lesen", 0, "Windows-Update-Dienste werden gelesen..."));
        var services = await ReadServicesAsync(cancellationToken);

        progress?.Report(new WindowsRepairProgress("Update-Cache messen", 50, "SoftwareDistribution und catroot2 werden gemessen..."));
        // The three recursive sizes run on the thread pool. The Download size is also counted
        // inside the SoftwareDistribution total, not added to it.
        var (total, download, catroot2) = await Task.Run(
            () => (DirectorySize(SoftwareDistribution), DirectorySize(Path.Combine(SoftwareDistribution, "Download")), DirectorySize(Catroot2)),
            cancellationToken);

        using var rebootRequired = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var rebootPending = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");

        var report = BuildReport(services, total, download, catroot2, rebootRequired is not null || rebootPending is not null);
        progress?.Report(new WindowsRepairProgress("Windows-Update-Diagnose abgeschlossen", 100, report.Summary));
        return report;
    }

    public async Task<OperationResult> RestartServicesAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Der Neustart der Windows-Update-Dienste benötigt Administratorrechte.");

        // A restart changes no configuration, so no snapshot or transaction is made.
        var services = await ReadServicesAsync(cancellationToken);
        var lines = new List<string>();
        var restarted = 0;

        // Find cannot miss here, because ParseServices returns an entry for each diagnosed name
        // and all three restarted names are among them.
        foreach (var service in RestartedServices.Select(name => Find(services, name)))
        {
            // The percentage counts only successful restarts, so after a failed first service the
            // second report still shows 0.
            progress?.Report(new WindowsRepairProgress("Update-Dienste neu starten", restarted * 100.0 / RestartedServices.Length, service.DisplayName));
            // Missing or disabled services are skipped, keeping their start type, and count as not
            // restarted.
            if (!service.Exists || service.IsDisabled)
            {
                lines.Add($"{service.DisplayName}: {(service.Exists ? "deaktiviert – Starttyp bleibt unverändert" : "nicht vorhanden")}");
                continue;
            }

            var error = await ControlServiceAsync("Restart-Service -Force", service.Name, cancellationToken);
            lines.Add($"{service.DisplayName}: {error ?? "neu gestartet"}");
            restarted += error is null ? 1 : 0;
        }

        var details = string.Join(Environment.NewLine, lines);
        _logger.Info($"{restarted} von {RestartedServices.Length} Update-Diensten neu gestartet.", "WindowsUpdateRepair");
        // Example: bits disabled and the other two restarted gives 2 of 3, which is a warning; all
        // three must restart for success.
        return restarted == RestartedServices.Length
            ? OperationResult.Ok("Windows-Update-Dienste wurden neu gestartet.", details)
            : restarted > 0
                ? OperationResult.Warn("Nicht alle Windows-Update-Dienste konnten neu gestartet werden.", details)
                : OperationResult.Fail("Die Windows-Update-Dienste konnten nicht neu gestartet werden.", details);
    }

    public async Task<OperationResult> ResetUpdateCacheAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Der Neuaufbau des Windows-Update-Caches benötigt Administratorrechte.");

        progress?.Report(new WindowsRepairProgress("Vorher-Snapshot", null, "Windows-Update-Zustand wird dokumentiert..."));
        // This before-state serves both as the snapshot and as the source of the services to stop,
        // so they are not read again before stopping.
        var before = await DiagnoseAsync(null, cancellationToken);
        string snapshot;
        try
        {
            snapshot = await JsonSnapshot.WriteAsync(_backupFolder, "WindowsUpdate-Cache", before, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.Error("Windows-Update-Snapshot konnte nicht erstellt werden.", exception, "WindowsUpdateRepair");
            return OperationResult.Fail("Update-Cache-Neuaufbau abgebrochen: Snapshot fehlgeschlagen.", exception.Message);
        }

        // The local time in yyyyMMdd-HHmmss makes the rename targets unique per run to the second.
        // A folder that does not exist is left out and never renamed.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var folders = new[] { SoftwareDistribution, Catroot2 }
            .Where(Directory.Exists)
            .Select(path => (From: path, To: $"{path}.miwinma-{stamp}.old"))
            .ToList();

        var step = new TransactionStep
        {
            Module = "WindowsUpdateRepair",
            Action = "ResetUpdateCache",
            Description = "Update-Dienste stoppen, SoftwareDistribution und catroot2 als Rollback-Kopie umbenennen, Dienste wieder starten.",
            Risk = RiskLevel.Orange,
            RollbackData = { ["Snapshot"] = snapshot }
        };
        // Rollback data maps each original folder path to its renamed copy, alongside the snapshot
        // path.
        foreach (var (from, to) in folders)
            step.RollbackData[from] = to;

        // Opened only after the snapshot succeeded; the step is recorded before any service is
        // stopped.
        var transaction = await _transactions.CreateAsync("Windows Update – Cache neu aufbauen", cancellationToken);
        await _transactions.AddStepAsync(transaction.Id, step, cancellationToken);

        var stopped = new List<WindowsUpdateServiceInfo>();
        var renamed = new List<string>();
        Exception? failure = null;
        try
        {
            // Services stop in RestartedServices order, and the first failure throws into the
            // catch below. So no folder is renamed unless every running-capable service stopped.
            foreach (var service in RestartedServices.Select(name => Find(before.Services, name)).Where(x => x.Exists && !x.IsDisabled))
            {
                // Reports 10, 20 and 30 for the three services.
                progress?.Report(new WindowsRepairProgress("Update-Dienste stoppen", 10 + stopped.Count * 10, service.DisplayName));
                var error = await ControlServiceAsync("Stop-Service -Force", service.Name, cancellationToken);
                if (error is not null)
                    throw new InvalidOperationException($"{service.DisplayName} konnte nicht gestoppt werden: {error}");
                stopped.Add(service);
            }

            foreach (var (from, to) in folders)
            {
                progress?.Report(new WindowsRepairProgress("Update-Cache umbenennen", 50, $"{from} → {to}"));
                // If one move fails, the folders already renamed stay renamed and are listed in
                // the details.
                Directory.Move(from, to);
                renamed.Add($"{from} → {to}");
            }
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, is held so the stopped services can be started
            // before it is reported.
            failure = exception;
        }

        // The stopped services are started again whatever happened above, in reverse order.
        var startErrors = new List<string>();
        // With all three stopped, they start as cryptsvc, bits, wuauserv. CancellationToken.None
        // lets a cancelled run still start them.
        foreach (var service in Enumerable.Reverse(stopped))
        {
            progress?.Report(new WindowsRepairProgress("Update-Dienste starten", 80, service.DisplayName));
            if (await ControlServiceAsync("Start-Service", service.Name, CancellationToken.None) is { } error)
                startErrors.Add($"{service.DisplayName} konnte nicht gestartet werden: {error}");
        }

        // Lists "keine" when nothing was renamed, then each start error on its own line.
        var details = $"Vorher-Snapshot: {snapshot}{Environment.NewLine}Rollback-Kopien:{Environment.NewLine}" +
                      string.Join(Environment.NewLine, renamed.DefaultIfEmpty("keine")) +
                      string.Concat(startErrors.Select(x => Environment.NewLine + x));

        if (failure is not null)
        {
            _logger.Error("Windows-Update-Cache-Neuaufbau fehlgeschlagen.", failure, "WindowsUpdateRepair");
            await _transactions.FailAsync(transaction.Id, failure.Message, CancellationToken.None);
            // ExceptionDispatchInfo.Throw rethrows the held cancellation with its original stack
            // trace, after the transaction has been marked failed.
            if (failure is OperationCanceledException)
                ExceptionDispatchInfo.Throw(failure);
            // The third argument is true as soon as at least one folder was renamed.
            return OperationResult.Fail(
                "Der Windows-Update-Cache konnte nicht neu aufgebaut werden.",
                failure.Message + Environment.NewLine + details,
                renamed.Count > 0);
        }

        await _transactions.CompleteAsync(transaction.Id, "Windows-Update-Cache neu aufgebaut.", CancellationToken.None);
        _logger.Info("Windows-Update-Cache neu aufgebaut.", "WindowsUpdateRepair");
        progress?.Report(new WindowsRepairProgress("Update-Cache neu aufgebaut", 100, null));
        // Start errors do not fail the transaction; they only turn the result into a warning.
        return startErrors.Count == 0
            ? OperationResult.Ok("Windows-Update-Cache wurde neu aufgebaut.", details)
            : OperationResult.Warn("Windows-Update-Cache wurde neu aufgebaut, aber nicht alle Dienste laufen wieder.", details);
    }

    /// <summary>
    /// Red when an update service is missing or disabled, orange when a restart is pending or an
    /// automatically started service is not running, green otherwise.
    /// </summary>
    internal static WindowsUpdateHealthReport BuildReport(
        IReadOnlyList<WindowsUpdateServiceInfo> services,
        long softwareDistributionBytes,
        long downloadCacheBytes,
        long catroot2Bytes,
        bool rebootPending)
    {
        // A missing or disabled service outranks everything, giving Broken even when other
        // findings exist. Example: all services present, wuauserv with StartMode Auto but State
        // Stopped, and no reboot pending gives one finding and Attention. The comparisons are
        // exact, case-sensitive texts.
        var findings = new List<string>();
        var unusable = services.Where(x => !x.Exists || x.IsDisabled).Select(x => x.DisplayName).ToList();
        // A missing service has an empty StartMode, so it lands only in the list above and is not
        // listed twice.
        var notRunning = services.Where(x => x.Exists && x.StartMode == "Auto" && x.State != "Running").Select(x => x.DisplayName).ToList();
        if (unusable.Count > 0)
            findings.Add("Fehlende oder deaktivierte Update-Dienste: " + string.Join(", ", unusable) + ".");
        if (notRunning.Count > 0)
            findings.Add("Automatisch startende Dienste laufen nicht: " + string.Join(", ", notRunning) + ".");
        if (rebootPending)
            findings.Add("Ein Neustart für Updates steht aus.");

        var state = unusable.Count > 0
            ? WindowsUpdateHealthState.Broken
            : findings.Count > 0 ? WindowsUpdateHealthState.Attention : WindowsUpdateHealthState.Healthy;
        var stateText = state switch
        {
            WindowsUpdateHealthState.Healthy => "Grün – Windows Update unauffällig",
            WindowsUpdateHealthState.Attention => "Orange – Windows Update prüfen",
            _ => "Rot – Update-Dienste nicht verfügbar"
        };

        var details = new StringBuilder("=== Update-Dienste ===").AppendLine();
        foreach (var service in services)
            details.AppendLine(service.Exists
                ? $"{service.Name} ({service.DisplayName}): {service.State} · Starttyp {service.StartMode}"
                : $"{service.Name}: nicht vorhanden");
        // Bytes are divided by 1048576 and shown with one decimal in the current culture: 5242880
        // bytes gives 5.0 MB, or 5,0 under a German culture.
        details.AppendLine().AppendLine("=== Update-Cache ===")
            .AppendLine($"SoftwareDistribution: {softwareDistributionBytes / 1048576d:N1} MB")
            .AppendLine($"Download-Cache: {downloadCacheBytes / 1048576d:N1} MB")
            .AppendLine($"catroot2: {catroot2Bytes / 1048576d:N1} MB")
            .AppendLine().Append("Neustart ausstehend: ").Append(rebootPending ? "ja" : "nein");

        return new WindowsUpdateHealthReport(
            state,
            stateText,
            findings.Count > 0 ? string.Join(" ", findings) : "Alle Update-Dienste sind verfügbar; kein Neustart steht aus.",
            services,
            softwareDistributionBytes,
            downloadCacheBytes,
            catroot2Bytes,
            rebootPending,
            details.ToString());
    }

    /// <summary>
    /// One entry per diagnosed service, in that order; a service Windows did not list is reported
    /// as missing.
    /// </summary>
    internal static IReadOnlyList<WindowsUpdateServiceInfo> ParseServices(IReadOnlyList<JsonElement> items) =>
        DiagnosedServices.Select(name =>
        {
            // With no match, FirstOrDefault yields a default JsonElement whose ValueKind is
            // Undefined, which the next check treats as missing. A missing entry uses the service
            // name as display name and has empty state and start mode. BuildReport still counts it
            // as unusable through Exists.
            var item = items.FirstOrDefault(x => name.Equals(Text(x, "Name"), StringComparison.OrdinalIgnoreCase));
            if (item.ValueKind != JsonValueKind.Object)
                return new WindowsUpdateServiceInfo(name, name, false, string.Empty, string.Empty, false);
            var startMode = Text(item, "StartMode");
            // IsDisabled comes only from the exact StartMode text "Disabled".
            return new WindowsUpdateServiceInfo(Text(item, "Name"), Text(item, "DisplayName"), true, Text(item, "State"), startMode, startMode == "Disabled");
        }).ToList();

    /// <summary>
    /// AttributesToSkip = 0 replaces the default that skips hidden and system files, so they count
    /// too. Unreadable entries are skipped, and a missing folder counts as 0.
    /// </summary>
    internal static long DirectorySize(string path) =>
        Directory.Exists(path)
            ? new DirectoryInfo(path)
                .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Sum(x => x.Length)
            : 0;

    /// <summary>
    /// A missing property, or a non-string value such as null or a number, gives an empty string.
    /// </summary>
    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

    /// <summary>
    /// First throws when no entry matches; callers pass only names from RestartedServices into
    /// lists built by ParseServices.
    /// </summary>
    private static WindowsUpdateServiceInfo Find(IReadOnlyList<WindowsUpdateServiceInfo> services, string name) =>
        services.First(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The names reach the script through the MIWINMA_SERVICES environment variable, which the
    /// script splits on commas, not through the script text.
    /// </summary>
    private static async Task<IReadOnlyList<WindowsUpdateServiceInfo>> ReadServicesAsync(CancellationToken cancellationToken) =>
        ParseServices(await ProcessRunner.RunPowerShellJsonAsync(
            "$names = $env:MIWINMA_SERVICES -split ','; " +
            "Get-CimInstance -ClassName Win32_Service | Where-Object { $names -contains $_.Name } | " +
            "Select-Object Name, DisplayName, State, StartMode | ConvertTo-Json",
            new Dictionary<string, string> { ["MIWINMA_SERVICES"] = string.Join(",", DiagnosedServices) },
            cancellationToken));

    /// <summary>
    /// Runs one service cmdlet (Stop-Service, Start-Service, Restart-Service) on one service;
    /// returns null on success, otherwise PowerShell's message.
    /// </summary>
    private static async Task<string?> ControlServiceAsync(string command, string service, CancellationToken cancellationToken)
    {
        // The service name also goes in through an environment variable. -ErrorAction Stop makes a
        // cmdlet error terminating, and a non-zero exit code is read as failure.
        var result = await ProcessRunner.RunPowerShellAsync(
            $"{command} -Name $env:MIWINMA_SERVICE -ErrorAction Stop",
            new Dictionary<string, string> { ["MIWINMA_SERVICE"] = service },
            cancellationToken);
        return result.ExitCode == 0 ? null : result.Output;
    }
}
