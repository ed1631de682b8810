/*
 * Builds an inventory of installed desktop programs and current-user AppX packages, rates each one
 * Green, Orange or Red, and uninstalls a chosen subset. AnalyzeAsync merges registry Uninstall
 * entries from four hive/view reads with one PowerShell Get-AppxPackage query, keeps the first
 * entry per id and sorts the result. RemoveAsync receives only ids and re-runs AnalyzeAsync,
 * keeping items that are still removable and not Red. It then writes a JSON snapshot and opens a
 * transaction with one step, and only after that starts any uninstaller. Desktop programs go
 * through msiexec /x when they have an MSI product code, or else through their registered quiet or
 * normal command, which is split and launched by the helpers; AppX packages go through
 * Remove-AppxPackage. Exit codes are mapped to success, restart or failure, and these decide
 * whether the transaction is completed, failed or marked as awaiting a reboot.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Software;

/// <summary>
/// Read-only inventory and guarded application removal service.
///
/// Desktop entries are read from the Windows Uninstall registry branches and
/// removed through their registered uninstaller. Windows apps (AppX) are
/// modelled only for the current user and removed via Remove-AppxPackage.
/// No provisioned-package removal for all users takes place here.
/// </summary>
public sealed class InstalledAppsService : IInstalledAppsService
{
    private readonly IAppLogger _logger;
    private readonly ITransactionService _transactions;
    /// <summary>
    /// Created on demand by RemoveAsync, not by the constructor; each removal batch writes one
    /// timestamped JSON snapshot here before any uninstaller runs.
    /// </summary>
    private readonly string _backupFolder;

    /// <summary>
    /// Lowercase substrings searched in the combined display name and publisher of a desktop entry;
    /// any hit makes the entry Red, which clears CanRemove and makes RemoveAsync drop it even if
    /// the UI sends its id.
    /// </summary>
    private static readonly string[] ProtectedDesktopTokens =
    [
        "microsoft visual c++",
        "visual c++ redistributable",
        ".net runtime",
        ".net host",
        ".net desktop runtime",
        "windows app runtime",
        "edge webview2 runtime",
        "microsoft edge webview2",
        "microsoft windows desktop runtime"
    ];

    /// <summary>
    /// Substrings that lower a desktop entry to Orange, which stays removable. The spaces in "
    /// driver" and "driver " require a space on at least one side, so "Audio Driver" and "Driver
    /// Booster" match but "Screwdrivers" does not.
    /// </summary>
    private static readonly string[] ReviewDesktopTokens =
    [
        " driver",
        "driver ",
        "chipset",
        "firmware",
        "realtek",
        "nvidia",
        "amd software",
        "intel graphics",
        "intel(r) graphics",
        "synaptics",
        "thunderbolt",
        "bluetooth",
        "wireless",
        "ethernet",
        "vpn",
        "microsoft edge",
        "update health tools"
    ];

    /// <summary>
    /// Matched only against the AppX Name, never the publisher; both sides are lowercased before an
    /// ordinal compare, so the mixed-case entry "windowsappRuntime" still matches a name such as
    /// "Microsoft.WindowsAppRuntime.CBS".
    /// </summary>
    private static readonly string[] ProtectedAppxTokens =
    [
        "windowsstore",
        "storepurchaseapp",
        "desktopappinstaller",
        "sechealthui",
        "shellexperiencehost",
        "startmenuexperiencehost",
        "aad.brokerplugin",
        "accountscontrol",
        "lockapp",
        "windows.search",
        "cloudexperiencehost",
        "credentialdialoghost",
        "windowsappRuntime",
        "client.cbs"
    ];

    /// <summary>
    /// Keyed by the AppX Name, case-insensitive. Besides replacing the technical name shown to the
    /// user, membership here decides the Green rating in ClassifyWindowsApp.
    /// </summary>
    private static readonly Dictionary<string, string> FriendlyWindowsAppNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft.WindowsCalculator"] = "Windows-Rechner",
            ["Microsoft.MSPaint"] = "Paint",
            ["Microsoft.Windows.Photos"] = "Microsoft Fotos",
            ["Microsoft.WindowsCamera"] = "Windows-Kamera",
            ["Microsoft.WindowsSoundRecorder"] = "Audiorekorder",
            ["Microsoft.WindowsMaps"] = "Windows-Karten",
            ["Microsoft.GetHelp"] = "Hilfe anfordern",
            ["Microsoft.Getstarted"] = "Erste Schritte",
            ["Microsoft.People"] = "Kontakte",
            ["Microsoft.YourPhone"] = "Smartphone-Link",
            ["Microsoft.WindowsFeedbackHub"] = "Feedback-Hub",
            ["Microsoft.BingWeather"] = "MSN Wetter",
            ["Microsoft.BingNews"] = "MSN Nachrichten",
            ["Microsoft.ZuneMusic"] = "Media Player / Groove-Musik",
            ["Microsoft.ZuneVideo"] = "Filme & TV",
            ["Microsoft.MicrosoftSolitaireCollection"] = "Microsoft Solitaire Collection",
            ["Microsoft.XboxGamingOverlay"] = "Xbox Game Bar",
            ["Microsoft.GamingApp"] = "Xbox",
            ["Microsoft.Todos"] = "Microsoft To Do",
            ["Microsoft.OutlookForWindows"] = "Outlook für Windows",
            ["Clipchamp.Clipchamp"] = "Clipchamp",
            ["MSTeams"] = "Microsoft Teams",
            ["Microsoft.Copilot"] = "Microsoft Copilot",
            ["MicrosoftCorporationII.QuickAssist"] = "Schnellhilfe"
        };

    public InstalledAppsService(
        IAppLogger logger,
        ITransactionService transactions,
        AppPaths paths)
    {
        _logger = logger;
        _transactions = transactions;
        _backupFolder = Path.Combine(paths.Backups, "Apps");
    }

    /// <summary>
    /// Inventory failures never throw. A non-Windows host or any exception yields an empty list
    /// plus an error text, and only cancellation propagates. An AppX failure on its own still
    /// returns the desktop entries, with the AppX message as the error, so RemoveAsync can still
    /// work with those entries.
    /// </summary>
    public async Task<InstalledAppsAnalysisResult> AnalyzeAsync(
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return new InstalledAppsAnalysisResult(
                    Array.Empty<InstalledAppInfo>(),
                    stopwatch.Elapsed,
                    "Die App-Analyse ist nur unter Windows verfügbar.");
            }

            var apps = new List<InstalledAppInfo>();
            // Registry reading is synchronous and runs on the caller's thread before the
            // PowerShell query starts.
            apps.AddRange(ReadDesktopPrograms(cancellationToken));

            var (windowsApps, appxError) = await ReadWindowsAppsAsync(cancellationToken).ConfigureAwait(false);
            apps.AddRange(windowsApps);

            // Duplicate ids across hives keep the first entry read: HKLM64, then HKLM32, HKCU (both
            // views read the same key), then AppX. Ids compare case-insensitively.
            var distinct = apps
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .OrderBy(x => x.Kind)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            stopwatch.Stop();
            _logger.Info(
                $"Apps analysiert: {distinct.Count} Einträge, davon {distinct.Count(x => x.Kind == InstalledAppKind.DesktopProgram)} Desktop und {distinct.Count(x => x.Kind == InstalledAppKind.WindowsApp)} Windows-Apps.",
                "Software");

            return new InstalledAppsAnalysisResult(distinct, stopwatch.Elapsed, appxError);
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general handler so that a cancelled scan is not turned into an
            // empty result that would read as "nothing installed".
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.Error("Analyse installierter Apps fehlgeschlagen.", ex, "Software");
            return new InstalledAppsAnalysisResult(
                Array.Empty<InstalledAppInfo>(),
                stopwatch.Elapsed,
                ex.Message);
        }
    }

    /// <summary>
    /// Order matters: validation, snapshot, transaction, and only then the uninstallers, so every
    /// return before the loop leaves the system untouched. In the result, removed and failed count
    /// processed apps and skipped counts requested ids that failed re-validation; an early Failed
    /// result reports all three as zero.
    /// </summary>
    public async Task<AppRemovalExecutionResult> RemoveAsync(
        IReadOnlyCollection<string> appIds,
        IProgress<AppRemovalProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Failed("Die App-Deinstallation ist nur unter Windows verfügbar.");
        }

        // Blank ids are dropped and ids differing only in case collapse, so the input ["a", "A", "
        // "] counts as one request.
        var requestedIds = new HashSet<string>(
            appIds.Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);

        if (requestedIds.Count == 0)
        {
            return Failed("Es wurden keine Apps ausgewählt.");
        }

        // Re-analyze immediately before mutation. The UI only sends identifiers;
        // this method re-validates every item and its risk/removability.
        var analysis = await AnalyzeAsync(cancellationToken).ConfigureAwait(false);
        // Stops only when the scan found nothing and reports failure. A scan with an AppX error
        // but with desktop entries continues; the AppX ids then fail the filter below and are
        // counted as skipped.
        if (analysis.Apps.Count == 0 && !analysis.Success)
        {
            return Failed("Die Sicherheitsprüfung der installierten Apps ist fehlgeschlagen.", analysis.Error);
        }

        // Only identifiers found in the fresh analysis survive, and they must still be removable
        // and not Red. An id the UI invented or that became protected since
        // the last scan is silently dropped and counted in skipped.
        var selected = analysis.Apps
            .Where(x => requestedIds.Contains(x.Id))
            .Where(x => x.CanRemove && x.Risk != RiskLevel.Red)
            .ToList();

        // Never negative, because analysis ids are unique and every selected id came from
        // requestedIds. Example: 5 ids requested, 3 still removable and not Red, gives skipped =
        // 2.
        var skipped = requestedIds.Count - selected.Count;
        // Starts the progress at 0 of selected.Count; later reports use index + 1, so progress
        // ends at selected.Count.
        progress?.Report(new AppRemovalProgress(0, selected.Count, string.Empty, "Sicherheitsprüfung abgeschlossen"));

        if (selected.Count == 0)
        {
            // Nothing left to remove is a warning rather than a failure, and no snapshot or
            // transaction is created.
            return new AppRemovalExecutionResult(
                OperationResult.Warn("Keine der ausgewählten Apps ist für die Deinstallation freigegeben."),
                0,
                0,
                skipped,
                false);
        }

        string snapshotPath;
        try
        {
            Directory.CreateDirectory(_backupFolder);
            // Local time to the second plus a GUID, so two batches within the same second still
            // write different files.
            snapshotPath = Path.Combine(
                _backupFolder,
                $"apps-before-remove-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");

            // Only the selected apps are stored, not the whole inventory.
            var snapshot = new InstalledAppsSnapshot(
                DateTimeOffset.Now,
                Environment.MachineName,
                selected,
                "Bestand unmittelbar vor der App-Deinstallation. Eine automatische Wiederinstallation ist nicht garantiert.");

            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
            // A failed write, including a cancellation here, lands in the catch below and returns
            // before any transaction or uninstaller exists.
            await File.WriteAllTextAsync(snapshotPath, json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("App-Snapshot konnte nicht geschrieben werden.", ex, "Software");
            return Failed("Sicherung fehlgeschlagen. Es wurde keine App deinstalliert.", ex.Message);
        }

        SystemTransaction transaction;
        try
        {
            transaction = await _transactions.CreateAsync("Apps deinstallieren", cancellationToken)
                .ConfigureAwait(false);

            // One step covers the whole batch. Its risk is Orange if any selected app is Orange
            // and Green otherwise; Red cannot occur because Red items were filtered out. The
            // rollback data only points to the snapshot and records that no automatic rollback
            // exists.
            await _transactions.AddStepAsync(
                transaction.Id,
                new TransactionStep
                {
                    Module = "Software.Apps",
                    Action = "UninstallSelectedApps",
                    Description = $"{selected.Count} ausgewählte App(s) deinstallieren",
                    Risk = selected.Any(x => x.Risk == RiskLevel.Orange)
                        ? RiskLevel.Orange
                        : RiskLevel.Green,
                    RollbackData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["SnapshotFile"] = snapshotPath,
                        ["AutomaticRollbackAvailable"] = "false",
                        ["RecoveryNote"] = "Der Snapshot dokumentiert die entfernten Programme/Windows-Apps. Eine automatische Wiederinstallation ist nicht garantiert."
                    }
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("Transaktion für App-Deinstallation konnte nicht angelegt werden.", ex, "Software");
            return Failed("Transaktionssicherung fehlgeschlagen. Es wurde nichts deinstalliert.", ex.Message);
        }

        var removed = 0;
        var failed = 0;
        var restartRequired = false;
        var errors = new List<string>();

        // Apps are removed one by one. Cancellation is honoured only between apps, because the
        // removal helpers run with CancellationToken.None, so an uninstaller that has started is
        // never killed midway. A cancel ends the batch, closes the transaction below with what
        // was done so far and is then rethrown.
        for (var index = 0; index < selected.Count; index++)
        {
            var app = selected[index];
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            progress?.Report(new AppRemovalProgress(index, selected.Count, app.Name, "Deinstallation läuft"));

            try
            {
                // Dispatches by Kind only; every non-AppX entry goes to RemoveDesktopProgramAsync,
                // which chooses between the product code and the registered commands.
                var removal = app.Kind == InstalledAppKind.WindowsApp
                    ? await RemoveWindowsAppAsync(app).ConfigureAwait(false)
                    : await RemoveDesktopProgramAsync(app).ConfigureAwait(false);

                // OR-accumulated: one app asking for a restart marks the whole batch, whatever the
                // later apps return.
                restartRequired |= removal.RequiresRestart;

                if (removal.Success)
                {
                    removed++;
                    // Success means the exit code mapped to success in FromExitCode, which for
                    // desktop programs also includes 1605 for a product that was already absent.
                    _logger.Info($"Deinstallation abgeschlossen/gestartet: {app.Name}", "Software");
                    progress?.Report(new AppRemovalProgress(index + 1, selected.Count, app.Name, "Abgeschlossen"));
                }
                else
                {
                    failed++;
                    errors.Add($"{app.Name}: {removal.Message}");
                    _logger.Warning($"Deinstallation fehlgeschlagen: {app.Name} – {removal.Message}", "Software");
                    progress?.Report(new AppRemovalProgress(index + 1, selected.Count, app.Name, "Fehlgeschlagen"));
                }
            }
            catch (Exception ex)
            {
                failed++;
                errors.Add($"{app.Name}: {ex.Message}");
                _logger.Error($"Deinstallation fehlgeschlagen: {app.Name}", ex, "Software");
                progress?.Report(new AppRemovalProgress(index + 1, selected.Count, app.Name, "Fehlgeschlagen"));
            }
        }

        // Recorded on the transaction whatever the outcome, including after a cancel broke the
        // loop.
        var transactionSummary = $"{removed} App(s) deinstalliert/gestartet, {failed} Fehler, {skipped} übersprungen.";
        // Priority: a pending reboot wins over failure. Fail is used only when something failed
        // and nothing succeeded; all other cases complete, including a cancel before the first app
        // (0 removed, 0 failed). Example: 2 removed, 1 failed, no restart gives Complete.
        if (restartRequired)
        {
            // CancellationToken.None on all three closing calls, so the record is still closed
            // when the batch was cancelled.
            await _transactions.MarkPendingRebootAsync(
                transaction.Id,
                transactionSummary,
                CancellationToken.None).ConfigureAwait(false);
        }
        else if (failed > 0 && removed == 0)
        {
            await _transactions.FailAsync(transaction.Id, transactionSummary, CancellationToken.None)
                .ConfigureAwait(false);
        }
        else
        {
            await _transactions.CompleteAsync(transaction.Id, transactionSummary, CancellationToken.None)
                .ConfigureAwait(false);
        }

        // Thrown only after the transaction is closed. It also fires if cancellation arrived after
        // the last app had finished, and in that case the caller gets no result object.
        cancellationToken.ThrowIfCancellationRequested();

        // Without errors the details show the snapshot path; otherwise they hold at most 12 error
        // lines, so 15 errors give 12 lines plus "... und 3 weitere.", and the snapshot path is
        // not shown.
        var details = errors.Count == 0
            ? $"Snapshot: {snapshotPath}"
            : string.Join(Environment.NewLine, errors.Take(12)) +
              (errors.Count > 12 ? $"{Environment.NewLine}... und {errors.Count - 12} weitere." : string.Empty);

        OperationResult result;
        // Failures outrank the restart message, but restartRequired is still returned in the
        // record so the caller can offer a reboot.
        if (failed > 0)
        {
            result = OperationResult.Warn(
                $"App-Deinstallation teilweise abgeschlossen: {removed} erfolgreich, {failed} fehlgeschlagen.",
                details);
        }
        else if (restartRequired)
        {
            result = OperationResult.Restart(
                $"{removed} App(s) deinstalliert. Windows möchte für den vollständigen Abschluss neu gestartet werden.",
                details);
        }
        else
        {
            result = OperationResult.Ok($"{removed} App(s) deinstalliert.", details);
        }

        return new AppRemovalExecutionResult(result, removed, failed, skipped, restartRequired);
    }

    /// <summary>
    /// Shared return for checks that stop before any removal; all counts are zero, including
    /// skipped.
    /// </summary>
    private static AppRemovalExecutionResult Failed(string message, string? details = null) =>
        new(OperationResult.Fail(message, details), 0, 0, 0, false);

    /// <summary>
    /// Four reads in a fixed order, which the first-entry-wins de-duplication in AnalyzeAsync
    /// depends on. HKLM entries are flagged as needing admin rights and HKCU entries are not.
    /// </summary>
    private IEnumerable<InstalledAppInfo> ReadDesktopPrograms(CancellationToken cancellationToken)
    {
        var result = new List<InstalledAppInfo>();

        ReadDesktopHive(result, RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64", true, cancellationToken);
        ReadDesktopHive(result, RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32", true, cancellationToken);
        ReadDesktopHive(result, RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", false, cancellationToken);
        ReadDesktopHive(result, RegistryHive.CurrentUser, RegistryView.Registry32, "HKCU", false, cancellationToken);

        return result;
    }

    /// <summary>
    /// Appends one InstalledAppInfo per visible Uninstall subkey. A missing branch adds nothing. A
    /// failure on one subkey is logged and loses only that entry, while a failure opening the
    /// branch is logged and the hive adds nothing more.
    /// </summary>
    private void ReadDesktopHive(
        List<InstalledAppInfo> result,
        RegistryHive hive,
        RegistryView view,
        string source,
        bool requiresAdmin,
        CancellationToken cancellationToken)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                false);

            if (uninstallKey is null)
            {
                return;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var entry = uninstallKey.OpenSubKey(subKeyName, false);
                    if (entry is null)
                    {
                        continue;
                    }

                    // Entries are skipped in this order: no display name, SystemComponent = 1, a
                    // ParentKeyName, or a ReleaseType naming an update, hotfix or security
                    // release.
                    var displayName = ReadString(entry, "DisplayName");
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        continue;
                    }

                    if (ReadInt(entry, "SystemComponent") == 1)
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(ReadString(entry, "ParentKeyName")))
                    {
                        continue;
                    }

                    // ReadString yields an empty string for a missing value, so the Contains
                    // checks need no null guard.
                    var releaseType = ReadString(entry, "ReleaseType");
                    if (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
                        releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase) ||
                        releaseType.Contains("Security", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var uninstallString = ReadString(entry, "UninstallString");
                    var quietUninstallString = ReadString(entry, "QuietUninstallString");
                    // A product code is kept only when WindowsInstaller = 1 and the subkey name,
                    // with its braces stripped, parses as a GUID. It is rewritten as a braced,
                    // hyphenated, lowercase GUID; non-MSI entries get null.
                    var productCode = ReadInt(entry, "WindowsInstaller") == 1 && Guid.TryParse(subKeyName.Trim('{', '}'), out var guid)
                        ? $"{{{guid:D}}}"
                        : null;

                    // Removable if any of the three launch paths exists; RemoveDesktopProgramAsync
                    // tries them in the order product code, quiet string, normal string.
                    var canRemove = !string.IsNullOrWhiteSpace(productCode) ||
                                    !string.IsNullOrWhiteSpace(quietUninstallString) ||
                                    !string.IsNullOrWhiteSpace(uninstallString);

                    var publisher = ReadString(entry, "Publisher");
                    var version = ReadString(entry, "DisplayVersion");
                    var estimatedSizeKb = ReadLong(entry, "EstimatedSize");
                    // EstimatedSize is in KiB, so 2048 becomes 2,097,152 bytes; missing, zero or
                    // negative values become 0.
                    var estimatedSizeBytes = estimatedSizeKb > 0 ? estimatedSizeKb * 1024 : 0L;

                    var (risk, classification) = ClassifyDesktop(displayName, publisher, canRemove);
                    // The Red rating from ClassifyDesktop is kept, but its text is replaced by the
                    // message about the missing command.
                    if (!canRemove)
                    {
                        risk = RiskLevel.Red;
                        classification = "Kein gültiger Deinstallationsbefehl registriert.";
                    }

                    // The id combines the source label and the subkey name, e.g.
                    // "desktop:HKLM32:{guid}". Because both HKCU reads use the label "HKCU", a key
                    // seen twice yields the same id.
                    result.Add(new InstalledAppInfo(
                        $"desktop:{source}:{subKeyName}",
                        displayName.Trim(),
                        publisher,
                        version,
                        InstalledAppKind.DesktopProgram,
                        estimatedSizeBytes,
                        risk,
                        classification,
                        canRemove && risk != RiskLevel.Red,
                        requiresAdmin,
                        source,
                        uninstallString,
                        quietUninstallString,
                        productCode));
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Programmeintrag konnte nicht gelesen werden ({source}\\{subKeyName}): {ex.Message}", "Software");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"Uninstall-Zweig {source} konnte nicht gelesen werden: {ex.Message}", "Software");
        }
    }

    /// <summary>
    /// Checks run in this order: no uninstall command, protected token, review token, then Green.
    /// Example: "Microsoft Edge WebView2 Runtime" hits "edge webview2 runtime" and is Red although
    /// it also contains the review token "microsoft edge"; "Generic Audio Driver" is Orange through
    /// " driver".
    /// </summary>
    private static (RiskLevel Risk, string Description) ClassifyDesktop(
        string name,
        string publisher,
        bool canRemove)
    {
        if (!canRemove)
        {
            return (RiskLevel.Red, "Kein Deinstallationsbefehl vorhanden.");
        }

        // Protected tokens are checked before review tokens, so a name matching both is Red.
        // The publisher is included, so a publisher match alone is enough.
        var haystack = $"{name} {publisher}".ToLowerInvariant();
        if (ProtectedDesktopTokens.Any(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase)))
        {
            return (RiskLevel.Red, "Laufzeit-/Systemkomponente. Andere Programme können davon abhängen.");
        }

        if (ReviewDesktopTokens.Any(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase)))
        {
            return (RiskLevel.Orange, "Treiber-, Hardware-, Netzwerk- oder Windows-nahe Software. Vor dem Entfernen prüfen.");
        }

        return (RiskLevel.Green, "Normales deinstallierbares Desktop-Programm.");
    }

    /// <summary>
    /// Lists the current user's AppX packages, leaving out frameworks and resource packages,
    /// through one PowerShell call that prints compact JSON. Only cancellation throws. A non-zero
    /// exit or any exception returns an empty list plus a message, which AnalyzeAsync passes on as
    /// the analysis error.
    /// </summary>
    private async Task<(List<InstalledAppInfo> Apps, string? Error)> ReadWindowsAppsAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // The script switches PowerShell's output encoding to UTF-8 to match the decoding in
            // RunPowerShellAsync, so non-ASCII package data survives. Passing the @() array
            // through -InputObject serializes the collection as one JSON value rather than item by
            // item.
            var script = @"$OutputEncoding=[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new();" +
                         @"$p=@(Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage } | Select-Object @{N='Name';E={$_.Name}},@{N='PackageFullName';E={$_.PackageFullName}},@{N='PackageFamilyName';E={$_.PackageFamilyName}},@{N='Version';E={$_.Version.ToString()}},@{N='Publisher';E={$_.Publisher}},@{N='NonRemovable';E={$_.NonRemovable}});" +
                         @"ConvertTo-Json -InputObject $p -Compress -Depth 3";

            var capture = await RunPowerShellAsync(script, cancellationToken).ConfigureAwait(false);
            if (capture.ExitCode != 0)
            {
                return ([], $"Windows-Apps konnten nicht vollständig gelesen werden: {capture.Error.Trim()}");
            }

            // An empty output or the literal null means no packages and no error.
            if (string.IsNullOrWhiteSpace(capture.Output) || capture.Output.Trim() == "null")
            {
                return ([], null);
            }

            using var document = JsonDocument.Parse(capture.Output);
            // A bare object is still accepted and treated as a one-element list.
            var elements = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().ToArray()
                : [document.RootElement];

            var result = new List<InstalledAppInfo>();
            foreach (var element in elements)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = GetJsonString(element, "Name");
                var packageFullName = GetJsonString(element, "PackageFullName");
                // Entries without Name or PackageFullName are skipped, because the full name
                // serves as both the id and the removal argument.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(packageFullName))
                {
                    continue;
                }

                var publisher = SimplifyPublisher(GetJsonString(element, "Publisher"));
                var version = GetJsonString(element, "Version");
                // A missing or unparsable NonRemovable counts as false, so removability then rests
                // on the name checks alone.
                var nonRemovable = GetJsonBool(element, "NonRemovable");
                var (risk, classification) = ClassifyWindowsApp(name, publisher, nonRemovable);

                var friendly = FriendlyWindowsAppNames.TryGetValue(name, out var title)
                    ? title
                    : name;

                // Size is always 0 and no admin rights are flagged; the id is "appx:" plus the
                // full package name.
                result.Add(new InstalledAppInfo(
                    $"appx:{packageFullName}",
                    friendly,
                    publisher,
                    version,
                    InstalledAppKind.WindowsApp,
                    0,
                    risk,
                    classification,
                    !nonRemovable && risk != RiskLevel.Red,
                    false,
                    "Windows AppX (aktueller Benutzer)",
                    null,
                    null,
                    null,
                    packageFullName));
            }

            return (result, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Windows-AppX-Bestand konnte nicht gelesen werden: {ex.Message}", "Software");
            return ([], $"Windows-Apps konnten nicht vollständig gelesen werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks run in this order: NonRemovable or a protected token gives Red; a friendly-name entry
    /// gives Green; a Microsoft publisher or a "Microsoft." or "MicrosoftWindows." prefix gives
    /// Orange; anything else is Green. Examples: "MicrosoftWindows.Client.CBS" is Red via
    /// "client.cbs", "Microsoft.WindowsCalculator" is Green, and "Microsoft.WindowsTerminal" is
    /// Orange.
    /// </summary>
    private static (RiskLevel Risk, string Description) ClassifyWindowsApp(
        string technicalName,
        string publisher,
        bool nonRemovable)
    {
        var lower = technicalName.ToLowerInvariant();
        if (nonRemovable ||
            ProtectedAppxTokens.Any(token => lower.Contains(token.ToLowerInvariant(), StringComparison.Ordinal)))
        {
            return (RiskLevel.Red, "Windows-System-/Store-Infrastruktur. MiWinMa schützt diese Komponente.");
        }

        var microsoftPackage = publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                               technicalName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                               technicalName.StartsWith("MicrosoftWindows.", StringComparison.OrdinalIgnoreCase);

        // Known friendly names are checked before the Microsoft publisher test, so they get Green
        // instead of Orange.
        if (FriendlyWindowsAppNames.ContainsKey(technicalName))
        {
            return (RiskLevel.Green, "Optionale Windows-App/Tool. Bei Bedarf später über den Microsoft Store erneut installierbar.");
        }

        if (microsoftPackage)
        {
            return (RiskLevel.Orange, "Windows-/Microsoft-App. Funktion vor dem Entfernen prüfen.");
        }

        return (RiskLevel.Green, "Benutzerbezogene Store-/AppX-App.");
    }

    /// <summary>
    /// Uses -ErrorAction Stop so that a failed removal surfaces as a non-zero exit code.
    /// CancellationToken.None keeps a started removal running to its end. RequiresRestart is never
    /// set on this path.
    /// </summary>
    private static async Task<RemovalCommandResult> RemoveWindowsAppAsync(InstalledAppInfo app)
    {
        if (string.IsNullOrWhiteSpace(app.PackageFullName))
        {
            return new RemovalCommandResult(false, false, "PackageFullName fehlt.");
        }

        // Doubling single quotes keeps the name inside the PowerShell single-quoted literal; for
        // example ab'c becomes ab''c.
        var escaped = app.PackageFullName.Replace("'", "''", StringComparison.Ordinal);
        var capture = await RunPowerShellAsync(
            $"Remove-AppxPackage -Package '{escaped}' -ErrorAction Stop",
            CancellationToken.None).ConfigureAwait(false);

        return capture.ExitCode == 0
            ? new RemovalCommandResult(true, false, "Windows-App entfernt.")
            : new RemovalCommandResult(false, false, CleanProcessError(capture.Error, capture.Output));
    }

    private static async Task<RemovalCommandResult> RemoveDesktopProgramAsync(InstalledAppInfo app)
    {
        // A product code bypasses the registered strings entirely. It runs msiexec /x with the
        // code as a separate argument and no quiet switch added, and a failure here has no
        // fallback to the registered commands.
        if (!string.IsNullOrWhiteSpace(app.ProductCode))
        {
            var msiPsi = CreateHiddenProcess("msiexec.exe");
            msiPsi.ArgumentList.Add("/x");
            msiPsi.ArgumentList.Add(app.ProductCode!);
            return await RunRemovalProcessAsync(msiPsi).ConfigureAwait(false);
        }

        // Tries the quiet string first, then the normal string unless it is the same text ignoring
        // case, so one command is never run twice.
        var candidates = new List<(string Command, string Source)>();
        if (!string.IsNullOrWhiteSpace(app.QuietUninstallCommand))
        {
            candidates.Add((app.QuietUninstallCommand!, "QuietUninstallString"));
        }

        if (!string.IsNullOrWhiteSpace(app.UninstallCommand) &&
            !candidates.Any(x => string.Equals(x.Command, app.UninstallCommand, StringComparison.OrdinalIgnoreCase)))
        {
            candidates.Add((app.UninstallCommand!, "UninstallString"));
        }

        if (candidates.Count == 0)
        {
            return new RemovalCommandResult(false, false, "Kein Deinstallationsbefehl registriert.");
        }

        // Stops at the first success. Otherwise it returns the last failure, prefixed with the
        // registry value it came from, e.g. "UninstallString: Exitcode 2: ...".
        RemovalCommandResult? lastFailure = null;
        foreach (var candidate in candidates)
        {
            var result = await RunRegisteredUninstallCommandAsync(candidate.Command).ConfigureAwait(false);
            if (result.Success)
            {
                return result;
            }

            lastFailure = new RemovalCommandResult(
                false,
                result.RequiresRestart,
                $"{candidate.Source}: {result.Message}");
        }

        return lastFailure ?? new RemovalCommandResult(false, false, "Deinstallationsbefehl konnte nicht ausgeführt werden.");
    }

    /// <summary>
    /// Turns a registry command line into a process start. It expands %VARIABLES%, splits the
    /// executable from its arguments and rewrites an msiexec install switch into uninstall. It then
    /// rejects a rooted path that does not exist and runs the rest.
    /// </summary>
    private static async Task<RemovalCommandResult> RunRegisteredUninstallCommandAsync(string registeredCommand)
    {
        var expanded = Environment.ExpandEnvironmentVariables(registeredCommand).Trim();
        if (!TrySplitRegisteredCommand(expanded, out var executable, out var arguments, out var parseError))
        {
            return new RemovalCommandResult(false, false, parseError);
        }

        // Both "msiexec.exe" and a bare "msiexec" are recognized, so a registered "MsiExec.exe
        // /I{guid}" runs as "/X{guid}".
        if (Path.GetFileName(executable).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(executable).Equals("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            arguments = NormalizeMsiUninstallArguments(arguments);
        }

        // Relative names such as "msiexec" are not checked here and are left to the normal
        // resolution at process start.
        if (Path.IsPathRooted(executable) && !File.Exists(executable))
        {
            return new RemovalCommandResult(false, false, $"Deinstallationsprogramm nicht gefunden: {executable}");
        }

        var extension = Path.GetExtension(executable);
        // .cmd and .bat files go through the shell, so their output is not captured; other files
        // start directly with stdout and stderr redirected.
        var useShellExecute = extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) ||
                              extension.Equals(".bat", StringComparison.OrdinalIgnoreCase);

        var psi = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            UseShellExecute = useShellExecute,
            CreateNoWindow = false,
            // UseShellExecute cannot redirect standard output/error. Keep direct
            // executable launches captured and shell-launched batch files open.
            RedirectStandardOutput = !useShellExecute,
            RedirectStandardError = !useShellExecute
        };

        // A rooted executable gets its own folder as working directory when that folder exists;
        // otherwise the inherited working directory stays.
        if (Path.IsPathRooted(executable))
        {
            var directory = Path.GetDirectoryName(executable);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                psi.WorkingDirectory = directory;
            }
        }

        return await RunRemovalProcessAsync(psi).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false only for blank input, a leading quote that is unterminated or empty, or an
    /// empty executable after splitting; error then holds the message.
    /// </summary>
    internal static bool TrySplitRegisteredCommand(
        string command,
        out string executable,
        out string arguments,
        out string error)
    {
        executable = string.Empty;
        arguments = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(command))
        {
            error = "Leerer Deinstallationsbefehl.";
            return false;
        }

        var trimmed = command.Trim();
        if (trimmed[0] == '"')
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            if (closingQuote <= 1)
            {
                error = $"Ungültiger Deinstallationsbefehl: {command}";
                return false;
            }

            executable = trimmed.Substring(1, closingQuote - 1).Trim();
            arguments = trimmed[(closingQuote + 1)..].Trim();
        }
        else
        {
            // A known extension counts only where the path ends after it (end of text, whitespace
            // or a quote), so a dotted folder such as "Contoso.Common" is not cut.
            var match = Regex.Match(trimmed, @"\.(exe|com|cmd|bat)(?=$|[\s""])", RegexOptions.IgnoreCase);
            var executableEndIndex = match.Success ? match.Index + match.Length : -1;

            if (executableEndIndex > 0)
            {
                executable = trimmed[..executableEndIndex].Trim().Trim('"');
                arguments = trimmed[executableEndIndex..].Trim();
            }
            else
            {
                // With no known extension, the split falls on the first space or tab; "rundll32
                // setupapi.dll,Remove" gives "rundll32" and "setupapi.dll,Remove".
                var spaceIndex = trimmed.IndexOfAny([' ', '\t']);
                if (spaceIndex < 0)
                {
                    executable = trimmed.Trim('"');
                    arguments = string.Empty;
                }
                else
                {
                    executable = trimmed[..spaceIndex].Trim().Trim('"');
                    arguments = trimmed[spaceIndex..].Trim();
                }
            }
        }

        if (string.IsNullOrWhiteSpace(executable))
        {
            error = $"Ausführbare Datei konnte aus dem Deinstallationsbefehl nicht ermittelt werden: {command}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Replaces only a leading /I (in either case) with /X and keeps everything around it, so "
    /// /I{guid} /qn" becomes " /X{guid} /qn". An /I later in the string, or an existing /X, is left
    /// as is.
    /// </summary>
    internal static string NormalizeMsiUninstallArguments(string arguments)
    {
        var leadingWhitespaceLength = arguments.Length - arguments.TrimStart().Length;
        var trimmed = arguments.TrimStart();
        if (trimmed.StartsWith("/I", StringComparison.OrdinalIgnoreCase))
        {
            return arguments[..leadingWhitespaceLength] + "/X" + trimmed[2..];
        }

        return arguments;
    }

    /// <summary>
    /// Waits for the process to exit without any cancellation token. Both redirected streams are
    /// read while the wait runs, so a process that fills an output pipe does not stall waiting for
    /// a reader. A null from Process.Start is reported as a failure instead of throwing.
    /// </summary>
    private static async Task<RemovalCommandResult> RunRemovalProcessAsync(ProcessStartInfo psi)
    {
        using var process = Process.Start(psi);
        if (process is null)
        {
            return new RemovalCommandResult(false, false, "Deinstallationsprozess konnte nicht gestartet werden.");
        }

        Task<string>? stdoutTask = null;
        Task<string>? stderrTask = null;
        if (psi.RedirectStandardOutput)
        {
            stdoutTask = process.StandardOutput.ReadToEndAsync();
        }
        if (psi.RedirectStandardError)
        {
            stderrTask = process.StandardError.ReadToEndAsync();
        }

        await process.WaitForExitAsync().ConfigureAwait(false);
        var output = stdoutTask is null ? string.Empty : await stdoutTask.ConfigureAwait(false);
        var error = stderrTask is null ? string.Empty : await stderrTask.ConfigureAwait(false);

        return FromExitCode(process.ExitCode, error, output);
    }

    /// <summary>
    /// Windows Installer codes get fixed messages. 0 and 1605 count as success, and 1641 and 3010
    /// as success with restart. 1602, 1603, 1618 and all other codes are failures, and unlisted
    /// codes carry the cleaned stderr or stdout text. Example: 3010 makes RemoveAsync set
    /// restartRequired and mark the transaction as pending reboot.
    /// </summary>
    internal static RemovalCommandResult FromExitCode(int exitCode, string error, string output) =>
        exitCode switch
        {
            0 => new RemovalCommandResult(true, false, "Deinstallation abgeschlossen."),
            1605 => new RemovalCommandResult(true, false, "Produkt war bereits nicht mehr installiert."),
            1641 => new RemovalCommandResult(true, true, "Deinstallation abgeschlossen; Neustart wurde angefordert."),
            3010 => new RemovalCommandResult(true, true, "Deinstallation abgeschlossen; Neustart erforderlich."),
            1602 => new RemovalCommandResult(false, false, "Deinstallation wurde abgebrochen."),
            1603 => new RemovalCommandResult(false, false, "Windows Installer meldet einen schwerwiegenden Deinstallationsfehler (1603)."),
            1618 => new RemovalCommandResult(false, false, "Eine andere Windows-Installer-Installation/Deinstallation läuft bereits (1618)."),
            _ => new RemovalCommandResult(false, false, $"Exitcode {exitCode}: {CleanProcessError(error, output)}")
        };

    /// <summary>
    /// Runs one script through a hidden, profile-free, non-interactive powershell.exe. The script
    /// is a single ArgumentList entry, so it needs no extra command-line quoting. Output and errors
    /// are read while the wait runs and are decoded as UTF-8. A non-zero exit is returned rather
    /// than thrown, and a failed start throws InvalidOperationException.
    /// </summary>
    private static async Task<ProcessCapture> RunPowerShellAsync(
        string script,
        CancellationToken cancellationToken)
    {
        var psi = CreateHiddenProcess("powershell.exe");
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.ArgumentList.Add("-NoLogo");
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(script);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("PowerShell konnte nicht gestartet werden.");
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait ends the shell too, so its output readers finish.
            try
            {
                // entireProcessTree also ends any child processes the script has started.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best Effort.
            }

            throw;
        }

        // The stream tasks are awaited only after exit, when the pipes have been read to their
        // end.
        return new ProcessCapture(process.ExitCode, await stdoutTask.ConfigureAwait(false), await stderrTask.ConfigureAwait(false));
    }

    /// <summary>
    /// Hidden, no shell, both streams redirected: every caller has to drain stdout and stderr, as
    /// RunRemovalProcessAsync and RunPowerShellAsync do.
    /// </summary>
    private static ProcessStartInfo CreateHiddenProcess(string fileName) => new()
    {
        FileName = fileName,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
    };

    /// <summary>
    /// Missing values become an empty string; non-string values such as DWORDs are converted with
    /// the invariant culture and trimmed.
    /// </summary>
    private static string ReadString(RegistryKey key, string name) =>
        Convert.ToString(key.GetValue(name), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// Accepts a DWORD, an in-range QWORD or a numeric string; anything else, including a missing
    /// value, is 0, so a missing SystemComponent or WindowsInstaller flag reads as not set.
    /// </summary>
    private static int ReadInt(RegistryKey key, string name)
    {
        var raw = key.GetValue(name);
        return raw switch
        {
            int i => i,
            long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        };
    }

    /// <summary>
    /// Negative DWORD and QWORD values become 0, but a negative numeric string passes through; the
    /// caller's &gt; 0 check turns that into size 0 as well.
    /// </summary>
    private static long ReadLong(RegistryKey key, string name)
    {
        var raw = key.GetValue(name);
        return raw switch
        {
            int i when i >= 0 => i,
            long l when l >= 0 => l,
            string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0L
        };
    }

    /// <summary>
    /// Missing properties and JSON null both give an empty string; numbers or booleans come back as
    /// their JSON text, e.g. 5 becomes "5".
    /// </summary>
    private static string GetJsonString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return string.Empty;
        }

        return property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : property.ToString();
    }

    /// <summary>
    /// Accepts the true and false literals or the strings "True" and "False"; any other value or a
    /// missing property is false.
    /// </summary>
    private static bool GetJsonBool(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        return property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(property.GetString(), out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// Shortens a certificate subject. Anything containing "CN=Microsoft Corporation" becomes
    /// "Microsoft Corporation", and "CN=Example Ltd, O=Example, C=US" becomes "Example Ltd". A
    /// subject with no comma keeps everything after "CN=", and other text is returned unchanged.
    /// The result feeds the Microsoft publisher test in ClassifyWindowsApp.
    /// </summary>
    private static string SimplifyPublisher(string publisher)
    {
        if (publisher.Contains("CN=Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
        {
            return "Microsoft Corporation";
        }
        if (publisher.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
        {
            var firstComma = publisher.IndexOf(',');
            return firstComma > 3 ? publisher[3..firstComma].Trim() : publisher[3..].Trim();
        }
        return publisher;
    }

    /// <summary>
    /// Prefers stderr and falls back to stdout. It flattens line breaks into spaces so that the
    /// text fits one log line and one error entry.
    /// </summary>
    private static string CleanProcessError(string error, string output)
    {
        var raw = !string.IsNullOrWhiteSpace(error) ? error : output;
        raw = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return string.IsNullOrWhiteSpace(raw) ? "Keine weitere Fehlerbeschreibung." : raw;
    }

    /// <summary>
    /// Exit code together with the full captured stdout and stderr of one PowerShell run.
    /// </summary>
    private sealed record ProcessCapture(int ExitCode, string Output, string Error);

    /// <summary>
    /// Outcome of one removal: Success decides which counter RemoveAsync raises, and
    /// RequiresRestart feeds the restart flag for the batch.
    /// </summary>
    internal sealed record RemovalCommandResult(
        bool Success,
        bool RequiresRestart,
        string Message);
}
