/*
 * Finds registry entries in HKCU and HKLM, in both the 64-bit and 32-bit views, whose referenced
 * local file, folder or registry key no longer exists, and deletes a selected subset after writing
 * a JSON backup. AnalyzeAsync runs every scanner on a worker thread. The scanners add items to one
 * shared dictionary keyed by an ID derived from where the entry lives. CleanAsync does not trust
 * the IDs it receives: it rescans, keeps only IDs still found, backs up those values or whole key
 * trees, and checks each item once more before deleting it. All path decisions share one pipeline:
 * expand environment candidates, extract a path, accept only fully qualified paths on an existing
 * fixed drive, and report a path as missing only when no candidate exists.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;

namespace MiWinMa.Cleanup;

/// <summary>
/// Apart from the static serializer options, the only state is the two injected dependencies. Every
/// registry handle is opened and disposed inside the method that uses it, so separate analyses and
/// cleanups share no registry state.
/// </summary>
public sealed class RegistryCleanupService : IRegistryCleanupService
{
    /// <summary>
    /// Relative to the hive root and opened under each hive and view. ScanStartup reads it, and
    /// StartupValueExistsAnywhere uses it to decide whether a StartupApproved value still has a
    /// matching autostart value.
    /// </summary>
    private const string RunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Each subkey here is named after an executable and holds the program path in its default
    /// value; ScanAppPaths treats each subkey as one candidate key item.
    /// </summary>
    private const string AppPathsRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
    /// <summary>
    /// Each subkey is one installed program's entry; ScanUninstall reads its DisplayName,
    /// UninstallString, InstallLocation and DisplayIcon values.
    /// </summary>
    private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Only the Backups folder is read from this, in WriteBackupAsync, to place backup files under
    /// a "Registry" subfolder.
    /// </summary>
    private readonly AppPaths _paths;
    /// <summary>
    /// Unreadable keys are logged as warnings, analysis and backup failures as errors, and each
    /// removal as info, all under the "RegistryCleanup" category.
    /// </summary>
    private readonly IAppLogger _logger;

    public RegistryCleanupService(AppPaths paths, IAppLogger logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// The synchronous scan runs on the thread pool. A token already cancelled means the scan never
    /// starts, and AnalyzeCore rethrows cancellation, so a cancel surfaces as a cancelled task
    /// rather than as a failed result.
    /// </summary>
    public Task<RegistryCleanupAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => AnalyzeCore(cancellationToken), cancellationToken);

    /// <summary>
    /// Returns the result together with removed, skipped and failed counts and the backup path.
    /// Nothing is deleted unless a fresh scan still produces the ID and the backup file was written
    /// first.
    /// </summary>
    public async Task<RegistryCleanupExecutionResult> CleanAsync(
        IReadOnlyCollection<string> itemIds,
        CancellationToken cancellationToken = default)
    {
        // A null collection throws, while null or blank IDs inside it are dropped without being
        // counted anywhere.
        ArgumentNullException.ThrowIfNull(itemIds);

        // Duplicates collapse in the ordinal set, so all counts below refer to distinct IDs. For
        // example, "a", "a" and " " give one requested ID.
        var requestedIds = itemIds
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.Ordinal);

        // With nothing usable selected, no scan and no backup take place, and every count is zero.
        if (requestedIds.Count == 0)
        {
            return new RegistryCleanupExecutionResult(
                OperationResult.Fail("Keine Registry-Einträge ausgewählt."),
                0,
                0,
                0,
                null);
        }

        // Selected IDs are never trusted as they stand; the registry is scanned again, and only
        // items still found as orphaned are backed up and deleted.
        var analysis = await AnalyzeAsync(cancellationToken);

        // If the rescan fails, every requested ID is reported as skipped and none as failed,
        // because nothing was attempted.
        if (!analysis.Success)
        {
            return new RegistryCleanupExecutionResult(
                OperationResult.Fail("Registry konnte vor der Bereinigung nicht erneut geprüft werden.", analysis.Error),
                0,
                requestedIds.Count,
                0,
                null);
        }

        // Analysis items come from a dictionary keyed by ID, so each ID appears at most once here.
        // That keeps current.Length no larger than requestedIds.Count, so skipped is never
        // negative.
        var current = analysis.Items
            .Where(x => requestedIds.Contains(x.Id))
            .ToArray();

        // IDs no longer produced by the fresh scan are counted as skipped, not failed; for example
        // 5 requested with 3 found gives 2 skipped.
        var skipped = requestedIds.Count - current.Length;

        // This outcome is reported as Ok, not Fail, and no backup file is created.
        if (current.Length == 0)
        {
            return new RegistryCleanupExecutionResult(
                OperationResult.Ok("Die ausgewählten Einträge sind nicht mehr vorhanden oder nicht mehr eindeutig verwaist."),
                0,
                skipped,
                0,
                null);
        }

        // Declared outside the try so the path can be reported in the final result after the
        // delete loop.
        string backupPath;

        // The backup must succeed before anything is deleted; on any error nothing is removed and
        // every found item is counted as failed.
        try
        {
            // WriteBackupAsync throws when any matched value or key vanished after the rescan,
            // which aborts the whole cleanup. Cancellation during the backup is also caught by the
            // handler below, so it returns a Fail result instead of throwing.
            backupPath = await WriteBackupAsync(current, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error("Registry-Sicherung vor der Bereinigung fehlgeschlagen.", ex, "RegistryCleanup");

            // All found items are counted as failed here, even though none were touched, together
            // with the IDs already skipped.
            return new RegistryCleanupExecutionResult(
                OperationResult.Fail("Registry-Bereinigung wurde abgebrochen, weil die Sicherung nicht geschrieben werden konnte.", ex.Message),
                0,
                skipped,
                current.Length,
                null);
        }

        // Together with skipped, these counts add up to the distinct requested IDs. For example, 5
        // requested with 3 found, where one item changed, one was deleted and one threw, gives
        // removed 1, skipped 3 and failed 1.
        var removed = 0;
        var failed = 0;
        // Collects one "name: message" line per failed item; they are joined with newlines into
        // the error detail of a Fail result.
        var failures = new List<string>();

        // Items are processed in analysis order, which is risk first, then category, then name.
        foreach (var item in current)
        {
            // Cancelling stops the loop between items; items already deleted stay deleted, and the
            // backup file stays on disk.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Between the scan, the backup and the delete the value may change, so each item
                // is checked again right before deletion; a changed item is skipped, not deleted.
                if (!IsItemStillValid(item))
                {
                    skipped++;
                    _logger.Warning("Registry-Eintrag wurde vor dem Löschen verändert und deshalb übersprungen: " + item.Location, "RegistryCleanup");
                    continue;
                }

                // False means the key or value disappeared between the recheck and the delete, so
                // the item counts as skipped rather than as removed.
                if (DeleteItem(item))
                {
                    removed++;
                    _logger.Info("Registry-Eintrag entfernt: " + item.Location, "RegistryCleanup");
                }
                else
                {
                    skipped++;
                }
            }
            catch (Exception ex)
            {
                // One failing item does not stop the rest; its message is collected and the
                // overall result becomes Fail.
                failed++;
                failures.Add(item.Name + ": " + ex.Message);
                _logger.Warning("Registry-Eintrag konnte nicht entfernt werden: " + item.Location + " – " + ex.Message, "RegistryCleanup");
            }
        }

        // The message depends only on the failure count; skipped items are reported through the
        // count field but not mentioned in the text.
        var message = failed == 0
            ? $"Registry-Bereinigung abgeschlossen: {removed} Eintrag/Einträge entfernt."
            : $"Registry-Bereinigung mit Hinweisen abgeschlossen: {removed} entfernt, {failed} fehlgeschlagen.";

        // On success the backup path goes into the detail text. In both cases it is also returned
        // as a field, because a backup exists whenever the loop was reached.
        return new RegistryCleanupExecutionResult(
            failed == 0
                ? OperationResult.Ok(message, "Sicherung: " + backupPath)
                : OperationResult.Fail(message, string.Join(Environment.NewLine, failures)),
            removed,
            skipped,
            failed,
            backupPath);
    }

    /// <summary>
    /// Every scanner writes into the same dictionary by indexer assignment, so a repeated ID
    /// replaces the earlier item instead of throwing.
    /// </summary>
    private RegistryCleanupAnalysisResult AnalyzeCore(CancellationToken cancellationToken)
    {
        // Measures only the scanning; the stopwatch is stopped before sorting.
        var stopwatch = Stopwatch.StartNew();
        var result = new Dictionary<string, RegistryCleanupItem>(StringComparer.Ordinal);

        // Each scanner catches its own access-denied and security errors and logs them. Any other
        // exception that reaches this level fails the whole analysis and discards all items found
        // so far.
        try
        {
            // Both views show the same HKCU keys, so HKCU is analysed in the 64-bit view only and an
            // orphan there is listed once.
            foreach (var target in EnumerateTargets().Where(static x => x.Hive != RegistryHive.CurrentUser || x.View == RegistryView.Registry64))
            {
                // Cancellation is checked here between targets and again inside every scanner
                // loop, so a cancel stops the scan within one value or subkey.
                cancellationToken.ThrowIfCancellationRequested();
                ScanStartup(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanAdditionalStartupLocations(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanAppPaths(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanUninstall(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanCompatibilityEntries(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanStartupApproved(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanRegisteredApplications(target.Hive, target.View, target.Text, result, cancellationToken);
                ScanApplicationRegistrations(target.Hive, target.View, target.Text, result, cancellationToken);

                // MuiCache lives under HKCU Classes and is scanned only once, in the 64-bit HKCU
                // pass.
                if (target.Hive == RegistryHive.CurrentUser && target.View == RegistryView.Registry64)
                {
                    ScanMuiCache(target.Hive, target.View, target.Text, result, cancellationToken);
                }
            }

            stopwatch.Stop();

            // Sorting by risk first places the lower-risk entries ahead, then by category and name
            // for a stable display order.
            var items = result.Values
                .OrderBy(static x => x.Risk)
                .ThenBy(static x => x.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            return new RegistryCleanupAnalysisResult(true, items, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the cancellation reaches the caller as a cancelled task, instead of
            // being turned into a failed result by the general handler below.
            throw;
        }
        catch (Exception ex)
        {
            // A failed analysis returns Success false, an empty item list, the elapsed time and
            // the exception message; CleanAsync turns this into its "could not recheck" result.
            stopwatch.Stop();
            _logger.Error("Registry-Cleanup-Analyse fehlgeschlagen.", ex, "RegistryCleanup");
            return new RegistryCleanupAnalysisResult(false, Array.Empty<RegistryCleanupItem>(), stopwatch.Elapsed, ex.Message);
        }
    }

    /// <summary>
    /// Each Run value whose command points to a missing local executable becomes a green,
    /// preselected StartupValue item. The raw command is stored as DisplayValue so it can be
    /// compared again before deletion.
    /// </summary>
    private void ScanStartup(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            // The base key is opened for the exact hive and view, so the 32-bit view sees the
            // redirected HKLM Run key rather than the 64-bit one.
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(RunPath, false);

            // An absent Run key simply means nothing to report, not an error.
            if (key is null)
            {
                return;
            }

            foreach (var valueName in key.GetValueNames())
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Environment names stay unexpanded so the stored text can later be compared byte
                // for byte in IsItemStillValid; expansion happens only in ExpandTextCandidates.
                var command = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();

                if (!TryGetMissingLocalExecutable(command, view, out var path))
                {
                    continue;
                }

                // HKLM items are marked as needing administrator rights, HKCU items are not. The
                // value name serves as both the display name and the ValueName used to find the
                // value again.
                var item = CreateItem(
                    valueName,
                    "Verwaister Autostart",
                    $"{hiveText} ({ViewText(view)}) · {RunPath} · {valueName}",
                    "Der Autostart verweist auf eine nicht mehr vorhandene lokale Datei: " + path,
                    RiskLevel.Green,
                    hive == RegistryHive.LocalMachine,
                    true,
                    RegistryCleanupKind.StartupValue,
                    hiveText,
                    view,
                    RunPath,
                    valueName,
                    command);

                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Autostart-Registry {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"Autostart-Registry {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }


    /// <summary>
    /// Each App Paths subkey whose default value names a missing local executable becomes a green,
    /// preselected AppPathKey item. It is a key kind, so cleaning removes the whole subkey tree.
    /// </summary>
    private void ScanAppPaths(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var rootKey = root.OpenSubKey(AppPathsRoot, false);

            if (rootKey is null)
            {
                return;
            }

            foreach (var executable in rootKey.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var appKey = rootKey.OpenSubKey(executable, false);
                // A subkey that cannot be opened, or that has no default value, yields null, and
                // TryGetMissingLocalExecutable then returns false, so the subkey is skipped.
                var path = appKey?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();

                if (!TryGetMissingLocalExecutable(path, view, out var missingPath))
                {
                    continue;
                }

                // The full path relative to the hive root is stored so IsItemStillValid and
                // DeleteItem can reopen the key from the base key.
                var keyPath = AppPathsRoot + @"\" + executable;
                // The value name passed is null, so the item ID ends with an empty value-name part
                // and the backup stores a key snapshot instead of a value snapshot.
                var item = CreateItem(
                    executable,
                    "Verwaister App-Pfad",
                    $"{hiveText} ({ViewText(view)}) · {keyPath}",
                    "Windows sucht über diesen App-Pfad eine lokale Programmdatei, die nicht mehr existiert: " + missingPath,
                    RiskLevel.Green,
                    hive == RegistryHive.LocalMachine,
                    true,
                    RegistryCleanupKind.AppPathKey,
                    hiveText,
                    view,
                    keyPath,
                    null,
                    path);

                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"App-Paths {hiveText}/{view} konnten nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"App-Paths {hiveText}/{view} konnten nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }

    /// <summary>
    /// Uninstall entries that look like leftovers become orange items that are not preselected.
    /// Their DisplayValue is the three-value signature from TryClassifyUninstallResidual rather
    /// than a path.
    /// </summary>
    private void ScanUninstall(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallRoot = root.OpenSubKey(UninstallRoot, false);

            if (uninstallRoot is null)
            {
                return;
            }

            foreach (var subKeyName in uninstallRoot.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var key = uninstallRoot.OpenSubKey(subKeyName, false);

                // The subkey may vanish or be unreadable between listing and opening; both cases
                // give null and are skipped.
                if (key is null)
                {
                    continue;
                }

                // DisplayName is read with environment names expanded, unlike the path values; it
                // is only shown, never compared, and entries without one are ignored.
                var displayName = key.GetValue("DisplayName")?.ToString();

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                // Entries marked as Windows Installer or system components are never offered,
                // whatever their paths say.
                if (ReadInt(key, "WindowsInstaller") == 1 || ReadInt(key, "SystemComponent") == 1)
                {
                    continue;
                }

                if (!TryClassifyUninstallResidual(key, view, out var reason, out var signature))
                {
                    continue;
                }

                var keyPath = UninstallRoot + @"\" + subKeyName;
                // The item name is the trimmed DisplayName, so entries with the same name under
                // different subkeys remain separate items with separate IDs.
                var item = CreateItem(
                    displayName.Trim(),
                    "Deinstallationsrest",
                    $"{hiveText} ({ViewText(view)}) · {keyPath}",
                    reason,
                    RiskLevel.Orange,
                    hive == RegistryHive.LocalMachine,
                    false,
                    RegistryCleanupKind.UninstallKey,
                    hiveText,
                    view,
                    keyPath,
                    null,
                    signature);

                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Uninstall-Registry {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"Uninstall-Registry {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }

    /// <summary>
    /// RunOnce and policy Run values are checked exactly like Run values. They are stored as
    /// StartupValue items, so the recheck and deletion logic for Run applies to them unchanged.
    /// </summary>
    private void ScanAdditionalStartupLocations(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        var locations = new[]
        {
            (Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", Category: "Verwaister RunOnce-Autostart"),
            (Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", Category: "Verwaister Richtlinien-Autostart")
        };

        foreach (var location in locations)
        {
            // Each location has its own try inside ScanCommandValueKey, so an unreadable RunOnce
            // key does not prevent the policy key from being scanned.
            ScanCommandValueKey(hive, view, hiveText, location.Path, location.Category, result, cancellationToken);
        }
    }

    /// <summary>
    /// Works like ScanStartup, but takes the key path and category as parameters; the key path
    /// becomes part of the ID, so equal value names under RunOnce and Run get different IDs.
    /// </summary>
    private void ScanCommandValueKey(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        string keyPath,
        string category,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(keyPath, false);

            if (key is null)
            {
                return;
            }

            foreach (var valueName in key.GetValueNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var command = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();

                if (!TryGetMissingLocalExecutable(command, view, out var path))
                {
                    continue;
                }

                var item = CreateItem(
                    valueName,
                    category,
                    $"{hiveText} ({ViewText(view)}) · {keyPath} · {valueName}",
                    "Der Autostart verweist auf eine nicht mehr vorhandene lokale Datei: " + path,
                    RiskLevel.Green,
                    hive == RegistryHive.LocalMachine,
                    true,
                    RegistryCleanupKind.StartupValue,
                    hiveText,
                    view,
                    keyPath,
                    valueName,
                    command);

                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Zusätzlicher Autostart-Pfad {hiveText}/{view}/{keyPath} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"Zusätzlicher Autostart-Pfad {hiveText}/{view}/{keyPath} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }

    /// <summary>
    /// Scans three keys whose value names are program paths. Layers values use
    /// CompatibilityLayerValue, while both Compatibility Assistant keys share
    /// CompatibilityAssistantValue and stay distinct through their key paths in the ID.
    /// </summary>
    private void ScanCompatibilityEntries(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        ScanPathNamedValues(hive, view, hiveText, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", "Verwaiste Kompatibilitätseinstellung",
            "Die Windows-Kompatibilitätseinstellung gehört zu einer lokalen Programmdatei, die nicht mehr existiert.", RegistryCleanupKind.CompatibilityLayerValue, result, cancellationToken);

        ScanPathNamedValues(hive, view, hiveText, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", "Verwaister Kompatibilitäts-Cache",
            "Der Eintrag im Windows-Kompatibilitäts-Cache gehört zu einer lokalen Programmdatei, die nicht mehr existiert.", RegistryCleanupKind.CompatibilityAssistantValue, result, cancellationToken);

        ScanPathNamedValues(hive, view, hiveText, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Persisted", "Verwaister Kompatibilitäts-Cache",
            "Der persistierte Windows-Kompatibilitätseintrag gehört zu einer lokalen Programmdatei, die nicht mehr existiert.", RegistryCleanupKind.CompatibilityAssistantValue, result, cancellationToken);
    }

    /// <summary>
    /// Each value name that is a missing local file reference becomes a green, preselected item.
    /// Its DisplayValue is a fingerprint of the value data, because the name itself is already part
    /// of the ID.
    /// </summary>
    private void ScanPathNamedValues(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        string keyPath,
        string category,
        string reason,
        RegistryCleanupKind kind,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(keyPath, false);
            if (key is null) return;

            foreach (var valueName in key.GetValueNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Here the path is the value name itself, not the value data, so the data is
                // stored as a fingerprint to notice later changes.
                if (!TryGetMissingPathFromValueName(valueName, view, out var missingPath)) continue;
                // Computed from kind and data, so a later change to the data makes the recheck in
                // IsItemStillValid fail and the item is skipped instead of deleted.
                var fingerprint = GetValueFingerprint(key, valueName);
                // The shown name is only the file name of the missing path, while the location and
                // reason carry the full value name and path.
                var item = CreateItem(Path.GetFileName(missingPath), category,
                    $"{hiveText} ({ViewText(view)}) · {keyPath} · {valueName}",
                    reason + " Datei: " + missingPath,
                    RiskLevel.Green, hive == RegistryHive.LocalMachine, true,
                    kind, hiveText, view, keyPath, valueName, fingerprint);
                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Kompatibilitäts-Registry {hiveText}/{view}/{keyPath} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"Kompatibilitäts-Registry {hiveText}/{view}/{keyPath} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }

    /// <summary>
    /// MuiCache value names are executable paths with a suffix. Items here are never flagged as
    /// needing administrator rights, and AnalyzeCore calls this only for HKCU in the 64-bit view.
    /// </summary>
    private void ScanMuiCache(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        var keyPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(keyPath, false);
            if (key is null) return;

            foreach (var valueName in key.GetValueNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Resource-style names starting with "@" and names without a drive path are
                // rejected inside TryGetMuiCacheExecutable.
                if (!TryGetMuiCacheExecutable(valueName, view, out var missingPath)) continue;
                var item = CreateItem(Path.GetFileName(missingPath), "Verwaister Anwendungsname-Cache",
                    $"{hiveText} ({ViewText(view)}) · {keyPath} · {valueName}",
                    "Windows hält noch einen Namen-/Hersteller-Cache für eine nicht mehr vorhandene Programmdatei: " + missingPath,
                    RiskLevel.Green, false, true,
                    RegistryCleanupKind.MuiCacheValue, hiveText, view, keyPath, valueName, GetValueFingerprint(key, valueName));
                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning("MuiCache konnte nicht vollständig gelesen werden: " + ex.Message, "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning("MuiCache konnte nicht vollständig gelesen werden: " + ex.Message, "RegistryCleanup");
        }
    }

    /// <summary>
    /// StartupApproved values are orphaned when no autostart value of the same name exists
    /// anywhere. Each of the two keys has its own try, so an access error on one still lets the
    /// other be scanned.
    /// </summary>
    private void ScanStartupApproved(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        foreach (var keyPath in new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32"
        })
        {
            try
            {
                // The base key is reopened for each of the two paths because it is disposed at the
                // end of every iteration.
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(keyPath, false);
                if (key is null) continue;

                foreach (var valueName in key.GetValueNames())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // An approval value counts as orphaned only when no Run, RunOnce or policy Run
                    // value of that name exists in any hive or view.
                    if (StartupValueExistsAnywhere(valueName)) continue;

                    // The data is only fingerprinted, not interpreted; a changed approval value is
                    // therefore skipped during cleanup rather than deleted.
                    var item = CreateItem(valueName, "Verwaiste Autostart-Freigabe",
                        $"{hiveText} ({ViewText(view)}) · {keyPath} · {valueName}",
                        "Windows speichert für diesen Namen noch eine Autostart-Freigabe, aber der zugehörige Run-/RunOnce-Eintrag existiert nicht mehr.",
                        RiskLevel.Green, hive == RegistryHive.LocalMachine, true,
                        RegistryCleanupKind.StartupApprovedValue, hiveText, view, keyPath, valueName, GetValueFingerprint(key, valueName));
                    result[item.Id] = item;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.Warning($"StartupApproved {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
            }
            catch (SecurityException ex)
            {
                _logger.Warning($"StartupApproved {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
            }
        }
    }

    /// <summary>
    /// Each value's data names a Capabilities key relative to a hive root. When that key exists in
    /// no hive and no view, the value becomes a green, preselected item.
    /// </summary>
    private void ScanRegisteredApplications(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(@"SOFTWARE\RegisteredApplications", false);
            if (key is null) return;

            foreach (var valueName in key.GetValueNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Read with expansion and trimmed; the trimmed text becomes DisplayValue, and
                // IsItemStillValid reads it the same way so the ordinal comparison matches.
                var target = key.GetValue(valueName)?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(target)) continue;
                // Only relative "Software\" key paths are checked; any other form of target is
                // left alone.
                if (!target.StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase)) continue;
                // The target is tested in HKCU and HKLM, 64 and 32 bit; any hit, or any read
                // error, keeps the entry.
                if (RegistryKeyExistsAnyHiveView(target)) continue;

                // The key path is repeated as a literal here and must stay equal to the one opened
                // above, because the stored KeyPath is used to reopen the key for backup and
                // deletion.
                var item = CreateItem(valueName, "Verwaiste Standard-App-Registrierung",
                    $"{hiveText} ({ViewText(view)}) · SOFTWARE\\RegisteredApplications · {valueName}",
                    "Die Registrierung verweist auf einen nicht mehr vorhandenen Capabilities-Schlüssel: " + target,
                    RiskLevel.Green, hive == RegistryHive.LocalMachine, true,
                    RegistryCleanupKind.RegisteredApplicationValue, hiveText, view, @"SOFTWARE\RegisteredApplications", valueName, target);
                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"RegisteredApplications {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"RegisteredApplications {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }

    /// <summary>
    /// Classes\Applications subkeys whose open command points to a missing executable become orange
    /// items that are not preselected. As a key kind, cleaning one removes its whole subtree,
    /// including any shell verbs and file type data.
    /// </summary>
    private void ScanApplicationRegistrations(
        RegistryHive hive,
        RegistryView view,
        string hiveText,
        IDictionary<string, RegistryCleanupItem> result,
        CancellationToken cancellationToken)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var applicationsRoot = root.OpenSubKey(@"SOFTWARE\Classes\Applications", false);
            if (applicationsRoot is null) return;

            foreach (var executableName in applicationsRoot.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The path relative to the hive root is built before opening, so the stored
                // KeyPath matches what DeleteItem will pass to DeleteSubKeyTree.
                var keyPath = @"SOFTWARE\Classes\Applications\" + executableName;
                using var app = applicationsRoot.OpenSubKey(executableName, false);
                // A registration without a shell\open\command value yields a null command and is
                // skipped.
                using var command = app?.OpenSubKey(@"shell\open\command", false);
                // The command is read unexpanded and stored as DisplayValue;
                // IsApplicationRegistrationCurrentlyInvalid reads it the same way for its ordinal
                // comparison.
                var commandValue = command?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
                if (!TryGetMissingLocalExecutable(commandValue, view, out var missingPath)) continue;

                var item = CreateItem(executableName, "Verwaiste Anwendungsregistrierung",
                    $"{hiveText} ({ViewText(view)}) · {keyPath}",
                    "Die Windows-Anwendungsregistrierung verweist auf eine nicht mehr vorhandene Programmdatei: " + missingPath + ". Der Eintrag bleibt deshalb zur manuellen Prüfung orange.",
                    RiskLevel.Orange, hive == RegistryHive.LocalMachine, false,
                    RegistryCleanupKind.ApplicationRegistrationKey, hiveText, view, keyPath, null, commandValue);
                result[item.Id] = item;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning($"Classes\\Applications {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
        catch (SecurityException ex)
        {
            _logger.Warning($"Classes\\Applications {hiveText}/{view} konnte nicht vollständig gelesen werden: {ex.Message}", "RegistryCleanup");
        }
    }

    /// <summary>
    /// All snapshots are built in memory before any file is touched. A key or value that vanished
    /// throws before the folder or file is created, so CleanAsync aborts without deleting anything.
    /// </summary>
    private async Task<string> WriteBackupAsync(
        IReadOnlyCollection<RegistryCleanupItem> items,
        CancellationToken cancellationToken)
    {
        var backups = new List<RegistryEntryBackup>();

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Hive and view are parsed back from the texts CreateItem stored, "HKCU"/"HKLM" and
            // "64 Bit"/"32 Bit", which ParseHive and ParseView map back to the enums.
            var hive = ParseHive(item.Hive);
            var view = ParseView(item.View);

            using var root = RegistryKey.OpenBaseKey(hive, view);

            // Value kinds back up just the value; key kinds back up the whole key tree, since
            // DeleteItem removes the tree.
            if (IsValueKind(item.Kind))
            {
                // Opened read-only; the backup needs no write access, so an HKCU-only run can back
                // up without elevation.
                using var key = root.OpenSubKey(item.KeyPath, false)
                    ?? throw new InvalidOperationException("Registry-Schlüssel nicht mehr vorhanden: " + item.KeyPath);

                // Value kinds always carry a value name from their scanner, so this throw only
                // guards the item shape.
                var valueName = item.ValueName ?? throw new InvalidOperationException("Registry-Wertname fehlt.");

                // Value names are matched case-insensitively, the same way the registry treats
                // them.
                if (!key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Registry-Wert nicht mehr vorhanden: " + valueName);
                }

                // Value backups hold only the single value, with its registry kind and data, but
                // not the rest of the key.
                backups.Add(new RegistryEntryBackup
                {
                    ItemId = item.Id,
                    Name = item.Name,
                    Hive = item.Hive,
                    View = item.View,
                    KeyPath = item.KeyPath,
                    ValueName = valueName,
                    Kind = item.Kind.ToString(),
                    ValueSnapshot = CaptureValue(key, valueName)
                });
            }
            else
            {
                // Key kinds are backed up recursively through CaptureKey, matching DeleteItem,
                // which removes the entire subtree.
                using var key = root.OpenSubKey(item.KeyPath, false)
                    ?? throw new InvalidOperationException("Registry-Schlüssel nicht mehr vorhanden: " + item.KeyPath);

                backups.Add(new RegistryEntryBackup
                {
                    ItemId = item.Id,
                    Name = item.Name,
                    Hive = item.Hive,
                    View = item.View,
                    KeyPath = item.KeyPath,
                    Kind = item.Kind.ToString(),
                    KeySnapshot = CaptureKey(key)
                });
            }
        }

        // The Format string labels the JSON layout, and CreatedAt is local time with its offset;
        // machine and user name show where the backup was taken.
        var document = new RegistryBackupDocument
        {
            Format = "MiWinMa.RegistryBackup.v1",
            CreatedAt = DateTimeOffset.Now,
            MachineName = Environment.MachineName,
            UserName = Environment.UserName,
            Items = backups
        };

        // CreateDirectory does nothing when the folder already exists, so repeated cleanups share
        // one Registry backup folder.
        var folder = Path.Combine(_paths.Backups, "Registry");
        Directory.CreateDirectory(folder);

        // A timestamp plus a random GUID in the name, with FileMode.CreateNew, means an existing
        // backup is never overwritten.
        var path = Path.Combine(
            folder,
            $"registry-cleanup-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");

        // CreateNew throws if a file of that name exists, and FileShare.None keeps other readers
        // out while the JSON is being written.
        await using var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 64 * 1024,
            useAsync: true);

        // Serialization uses the shared indented options; property names are written as declared
        // on the private backup classes.
        await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken);
        await stream.FlushAsync(cancellationToken);

        _logger.Info("Registry-Sicherung geschrieben: " + path, "RegistryCleanup");

        // The path is returned only after the flush, and CleanAsync starts deleting only after
        // receiving it.
        return path;
    }

    /// <summary>
    /// Recursive copy of all values and subkeys; subkeys that cannot be opened are left out of the
    /// snapshot.
    /// </summary>
    private static RegistryKeySnapshot CaptureKey(RegistryKey key)
    {
        // A new empty snapshot; its Values and SubKeys lists are filled in the order the registry
        // returns the names.
        var snapshot = new RegistryKeySnapshot();

        foreach (var valueName in key.GetValueNames())
        {
            snapshot.Values.Add(CaptureValue(key, valueName));
        }

        // Recursion goes as deep as the key tree does; each subkey handle is disposed as soon as
        // its own subtree has been captured.
        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName, false);

            if (subKey is null)
            {
                continue;
            }

            snapshot.SubKeys.Add(new RegistrySubKeySnapshot
            {
                Name = subKeyName,
                Snapshot = CaptureKey(subKey)
            });
        }

        return snapshot;
    }

    /// <summary>
    /// The registry kind, such as String, ExpandString or MultiString, is kept in ValueKind, while
    /// DataType records which snapshot field holds the data.
    /// </summary>
    private static RegistryValueSnapshot CaptureValue(RegistryKey key, string valueName)
    {
        var kind = key.GetValueKind(valueName);
        // Read unexpanded, so an ExpandString value is backed up with its variables as stored and
        // not with this machine's paths.
        var raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

        var snapshot = new RegistryValueSnapshot
        {
            Name = valueName,
            ValueKind = kind.ToString()
        };

        // Each registry type goes to its own field: binary as Base64, DWORD and QWORD both in
        // Int64Value, anything else as text.
        switch (raw)
        {
            // A value whose data comes back as null gets DataType "Null" and leaves every payload
            // field empty.
            case null:
                snapshot.DataType = "Null";
                break;

            // For example, the bytes 01 02 03 are stored as "AQID".
            case byte[] bytes:
                snapshot.DataType = "Binary";
                snapshot.StringValue = Convert.ToBase64String(bytes);
                break;

            case string[] strings:
                snapshot.DataType = "StringArray";
                snapshot.StringArray = strings;
                break;

            // A DWORD comes back as int and is widened into Int64Value; DataType "Int32" records
            // that it was 32-bit.
            case int integer:
                snapshot.DataType = "Int32";
                snapshot.Int64Value = integer;
                break;

            case long lng:
                snapshot.DataType = "Int64";
                snapshot.Int64Value = lng;
                break;

            // String and ExpandString data both end up here as their text.
            default:
                snapshot.DataType = "String";
                snapshot.StringValue = raw.ToString();
                break;
        }

        return snapshot;
    }

    /// <summary>
    /// Each kind re-checks both that the stored text or fingerprint is unchanged and that the
    /// target is still missing; any other kind returns false.
    /// </summary>
    private static bool IsItemStillValid(RegistryCleanupItem item)
    {
        // Hive and view come from the stored texts, so the recheck opens exactly the hive and view
        // the item was found in.
        var hive = ParseHive(item.Hive);
        var view = ParseView(item.View);

        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(item.KeyPath, false);

        // A key that is gone makes the item invalid, and CleanAsync counts it as skipped.
        if (key is null)
        {
            return false;
        }

        // Every arm requires the stored text or fingerprint to match the current data exactly and
        // the referenced target to still be missing; a change in either gives false and skips the
        // item.
        return item.Kind switch
        {
            RegistryCleanupKind.StartupValue => !string.IsNullOrWhiteSpace(item.ValueName)
                && string.Equals(key.GetValue(item.ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(), item.DisplayValue, StringComparison.Ordinal)
                && TryGetMissingLocalExecutable(key.GetValue(item.ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(), view, out _),

            RegistryCleanupKind.AppPathKey => string.Equals(
                key.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(),
                item.DisplayValue,
                StringComparison.Ordinal)
                && TryGetMissingLocalExecutable(key.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(), view, out _),

            RegistryCleanupKind.UninstallKey
                when ReadInt(key, "WindowsInstaller") == 1
                    || ReadInt(key, "SystemComponent") == 1 => false,

            RegistryCleanupKind.UninstallKey
                => TryClassifyUninstallResidual(key, view, out _, out var currentSignature)
                    && string.Equals(currentSignature, item.DisplayValue, StringComparison.Ordinal),

            RegistryCleanupKind.CompatibilityLayerValue or RegistryCleanupKind.CompatibilityAssistantValue
                => !string.IsNullOrWhiteSpace(item.ValueName)
                && key.GetValueNames().Contains(item.ValueName, StringComparer.OrdinalIgnoreCase)
                && string.Equals(GetValueFingerprint(key, item.ValueName), item.DisplayValue, StringComparison.Ordinal)
                && TryGetMissingPathFromValueName(item.ValueName, view, out _),

            RegistryCleanupKind.MuiCacheValue
                => !string.IsNullOrWhiteSpace(item.ValueName)
                && key.GetValueNames().Contains(item.ValueName, StringComparer.OrdinalIgnoreCase)
                && string.Equals(GetValueFingerprint(key, item.ValueName), item.DisplayValue, StringComparison.Ordinal)
                && TryGetMuiCacheExecutable(item.ValueName, view, out _),

            RegistryCleanupKind.StartupApprovedValue
                => !string.IsNullOrWhiteSpace(item.ValueName)
                && key.GetValueNames().Contains(item.ValueName, StringComparer.OrdinalIgnoreCase)
                && string.Equals(GetValueFingerprint(key, item.ValueName), item.DisplayValue, StringComparison.Ordinal)
                && !StartupValueExistsAnywhere(item.ValueName),

            RegistryCleanupKind.RegisteredApplicationValue
                => !string.IsNullOrWhiteSpace(item.ValueName)
                && key.GetValue(item.ValueName)?.ToString()?.Trim() is { Length: > 0 } target
                && string.Equals(target, item.DisplayValue, StringComparison.Ordinal)
                && target.StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase)
                && !RegistryKeyExistsAnyHiveView(target),

            RegistryCleanupKind.ApplicationRegistrationKey => IsApplicationRegistrationCurrentlyInvalid(item, key, view),

            _ => false
        };
    }

    /// <summary>
    /// Here key is the Applications\&lt;exe&gt; subkey itself. A missing shell\open\command gives a
    /// null command, which never equals a stored non-empty command.
    /// </summary>
    private static bool IsApplicationRegistrationCurrentlyInvalid(RegistryCleanupItem item, RegistryKey key, RegistryView view)
    {
        using var command = key.OpenSubKey(@"shell\open\command", false);
        var commandValue = command?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();

        return string.Equals(commandValue, item.DisplayValue, StringComparison.Ordinal)
            && TryGetMissingLocalExecutable(commandValue, view, out _);
    }

    /// <summary>
    /// Value kinds delete one value from a writable key handle; all other kinds delete the whole
    /// key tree. Access errors, such as HKLM without administrator rights, propagate to CleanAsync,
    /// which counts the item as failed.
    /// </summary>
    private static bool DeleteItem(RegistryCleanupItem item)
    {
        var hive = ParseHive(item.Hive);
        var view = ParseView(item.View);

        using var root = RegistryKey.OpenBaseKey(hive, view);

        if (IsValueKind(item.Kind))
        {
            // Opened with write access because DeleteValue needs it.
            using var key = root.OpenSubKey(item.KeyPath, true);

            // Returning false here counts the item as skipped, not failed.
            if (key is null || string.IsNullOrWhiteSpace(item.ValueName))
            {
                return false;
            }

            // Checked case-insensitively first, so a value already gone gives false and a skip
            // rather than a call to DeleteValue.
            if (!key.GetValueNames().Contains(item.ValueName, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // throwOnMissingValue is false, so a value removed between the check and this call
            // does not raise an error.
            key.DeleteValue(item.ValueName, false);
            return true;
        }

        // Opened only to check existence; a missing key returns false, so the item counts as
        // skipped.
        using var existing = root.OpenSubKey(item.KeyPath, false);

        if (existing is null)
        {
            return false;
        }

        // The read handle is closed before DeleteSubKeyTree so the tree is not deleted while this
        // handle still holds it open.
        existing.Close();
        // throwOnMissingSubKey is false, and the tree is deleted from the base key using the full
        // relative path.
        root.DeleteSubKeyTree(item.KeyPath, false);
        return true;
    }

    /// <summary>
    /// Builds an item whose ID depends only on location and kind, not on name, reason or data. A
    /// changed value therefore keeps the same ID, and the stored DisplayValue is what detects the
    /// change.
    /// </summary>
    private static RegistryCleanupItem CreateItem(
        string name,
        string category,
        string location,
        string reason,
        RiskLevel risk,
        bool requiresAdministrator,
        bool defaultSelected,
        RegistryCleanupKind kind,
        string hive,
        RegistryView view,
        string keyPath,
        string? valueName,
        string displayValue)
    {
        // The same "64 Bit"/"32 Bit" text goes into the ID and into the item's View, so ParseView
        // can turn it back into the view.
        var viewText = ViewText(view);
        // The item ID is the SHA-256 of hive, view, kind, key path and value name, so the same
        // entry gets the same ID in every analysis; CleanAsync relies on this to match the
        // caller's IDs against a fresh scan.
        var identity = $"{hive}|{viewText}|{kind}|{keyPath}|{valueName}";

        // SHA-256 gives 32 bytes, written as 64 uppercase hex characters. For example, an HKCU
        // 64-bit Run value named "Foo" hashes the text "HKCU|64
        // Bit|StartupValue|SOFTWARE\...\Run|Foo".
        return new RegistryCleanupItem(
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))),
            name,
            category,
            location,
            reason,
            risk,
            requiresAdministrator,
            defaultSelected,
            kind,
            hive,
            viewText,
            keyPath,
            valueName,
            displayValue);
    }

    /// <summary>
    /// Returns true only when at least one candidate is a fixed local path and none of the
    /// candidates exist; network, removable or relative paths never count as missing.
    /// </summary>
    private static bool TryGetMissingLocalExecutable(string? command, RegistryView view, out string path)
    {
        // The out path stays empty on every false return, and callers use it only for reason
        // texts.
        path = string.Empty;

        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var recognizedLocalPath = false;
        string? firstPath = null;

        // The path is extracted from each expanded candidate, so variables inside a quoted path
        // are resolved before the quotes are parsed. For example, "%ProgramFiles%\App\a.exe" /min
        // is tested under each program folder.
        foreach (var candidate in ExpandTextCandidates(command, view))
        {
            var rawPath = ExtractExecutablePath(candidate);

            if (string.IsNullOrWhiteSpace(rawPath))
            {
                continue;
            }

            // Surrounding spaces and any stray quotes are trimmed before the fixed-drive test.
            rawPath = rawPath.Trim().Trim('"');

            if (!IsSafeLocalFixedPath(rawPath))
            {
                continue;
            }

            recognizedLocalPath = true;
            // Only the first recognized path is kept for reporting; later candidates are still
            // checked for existence.
            firstPath ??= rawPath;

            // If any expansion of the command exists, the entry is kept, even if another expansion
            // is missing.
            if (File.Exists(rawPath))
            {
                return false;
            }
        }

        // When no candidate was a fully qualified fixed-drive path, for example "rundll32 x",
        // which extracts "rundll32", nothing is reported, because a missing file cannot be proven.
        if (!recognizedLocalPath || string.IsNullOrWhiteSpace(firstPath))
        {
            return false;
        }

        // The reported path is the first recognized candidate, which is the unexpanded-variable
        // form expanded with the current environment.
        path = firstPath;
        return true;
    }

    /// <summary>
    /// Same decision pattern as TryGetMissingLocalExecutable, but the whole value is treated as a
    /// folder and Directory.Exists is used. Used only for InstallLocation.
    /// </summary>
    private static bool TryGetMissingLocalDirectory(string? rawPath, RegistryView view, out string path)
    {
        path = string.Empty;

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return false;
        }

        var recognized = false;
        string? firstPath = null;

        foreach (var candidate in ExpandTextCandidates(rawPath, view))
        {
            // Trailing separators are removed, so "C:\App\" becomes "C:\App". A bare root such as
            // "C:\" becomes "C:", which is not fully qualified and therefore never reported.
            var normalized = candidate.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (!IsSafeLocalFixedPath(normalized))
            {
                continue;
            }

            recognized = true;
            firstPath ??= normalized;

            if (Directory.Exists(normalized))
            {
                return false;
            }
        }

        if (!recognized || string.IsNullOrWhiteSpace(firstPath))
        {
            return false;
        }

        path = firstPath;
        return true;
    }

    /// <summary>
    /// Same decision pattern, but using ExtractFileReference, which also accepts dll, ico, cpl, scr
    /// and ocx paths and "file,index" icon forms.
    /// </summary>
    private static bool TryGetMissingLocalFileReference(string? rawValue, RegistryView view, out string path)
    {
        path = string.Empty;

        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        var recognized = false;
        string? firstPath = null;

        foreach (var candidate in ExpandTextCandidates(rawValue, view))
        {
            var rawPath = ExtractFileReference(candidate);

            if (string.IsNullOrWhiteSpace(rawPath))
            {
                continue;
            }

            rawPath = rawPath.Trim().Trim('"');

            if (!IsSafeLocalFixedPath(rawPath))
            {
                continue;
            }

            recognized = true;
            firstPath ??= rawPath;

            if (File.Exists(rawPath))
            {
                return false;
            }
        }

        if (!recognized || string.IsNullOrWhiteSpace(firstPath))
        {
            return false;
        }

        path = firstPath;
        return true;
    }

    private static bool TryGetMissingPathFromValueName(string? valueName, RegistryView view, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(valueName)) return false;
        // Surrounding quotes are removed before the "@" test, so a quoted resource name is
        // rejected as well.
        var trimmed = valueName.Trim().Trim('"');
        // Names starting with "@" are resource references, not file paths, and are never treated
        // as missing.
        if (trimmed.StartsWith("@", StringComparison.Ordinal)) return false;
        return TryGetMissingLocalFileReference(trimmed, view, out path);
    }

    private static bool TryGetMuiCacheExecutable(string? valueName, RegistryView view, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(valueName) || valueName.StartsWith("@", StringComparison.Ordinal))
        {
            return false;
        }

        // For example, "C:\Tools\x.exe.FriendlyAppName" becomes "C:\Tools\x.exe". Only one suffix
        // is removed, because the loop stops after the first match.
        var candidate = valueName;
        // MuiCache stores two values per program, "<path>.FriendlyAppName" and
        // "<path>.ApplicationCompany"; the suffix is cut so both map to the same executable path.
        foreach (var suffix in new[] { ".FriendlyAppName", ".ApplicationCompany" })
        {
            if (candidate.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate[..^suffix.Length];
                break;
            }
        }

        // Without a drive-colon-backslash the name is not a local path and is ignored.
        if (!candidate.Contains(":\\", StringComparison.Ordinal)) return false;
        // The file check then runs the candidate through the same expansion and fixed-drive rules
        // as the other file references.
        return TryGetMissingLocalFileReference(candidate, view, out path);
    }

    /// <summary>
    /// Returns true under one of two rules and then sets a reason text; the out signature is set in
    /// every case.
    /// </summary>
    private static bool TryClassifyUninstallResidual(
        RegistryKey key,
        RegistryView view,
        out string reason,
        out string signature)
    {
        reason = string.Empty;

        // All three are read unexpanded, the same way BuildUninstallSignature and the recheck see
        // them.
        var uninstall = key.GetValue("UninstallString", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        var installLocation = key.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        var displayIcon = key.GetValue("DisplayIcon", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();

        // The signature is computed before any early return so the re-check in IsItemStillValid
        // always compares the same three raw values, even for entries later rejected.
        signature = BuildUninstallSignature(uninstall, installLocation, displayIcon);

        // MSI-Installationen bleiben immer außerhalb der Bereinigung, selbst wenn
        // der Uninstaller gerade fehlt.
        if (!string.IsNullOrWhiteSpace(uninstall) && uninstall.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // All three checks run before any rule is tested, so both rules can use their results and
        // missing paths for the reason text.
        var uninstallMissing = TryGetMissingLocalExecutable(uninstall, view, out var missingUninstaller);
        var installLocationMissing = TryGetMissingLocalDirectory(installLocation, view, out var missingDirectory);
        var displayIconMissing = TryGetMissingLocalFileReference(displayIcon, view, out var missingIcon);

        // First rule: a missing uninstaller counts only when the install folder is unset or also
        // missing, so a live folder with a lost uninstaller is never offered.
        if (uninstallMissing && (string.IsNullOrWhiteSpace(installLocation) || installLocationMissing))
        {
            reason = string.IsNullOrWhiteSpace(installLocation)
                ? "Der Deinstallations-Eintrag verweist auf einen fehlenden Uninstaller: " + missingUninstaller + ". Das Entfernen löscht nur den verwaisten Listeneintrag."
                : $"Uninstaller und Installationsordner fehlen: {missingUninstaller} · {missingDirectory}. Das Entfernen löscht nur den verwaisten Listeneintrag.";
            return true;
        }

        // Second rule: with no or a missing uninstaller, both the folder and the icon must be
        // missing; an empty InstallLocation or DisplayIcon yields false from its helper, so this
        // rule never fires without them.
        if ((string.IsNullOrWhiteSpace(uninstall) || uninstallMissing)
            && installLocationMissing
            && displayIconMissing)
        {
            // Reached, for example, with no UninstallString, InstallLocation "D:\Gone" missing and
            // DisplayIcon "D:\Gone\app.exe,0" missing, on a fixed drive D.
            reason = $"Installationsordner und Programmsymbol fehlen: {missingDirectory} · {missingIcon}. Der Eintrag ist sehr wahrscheinlich ein Deinstallationsrest und bleibt zur Prüfung orange.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Null and empty values give the same text. The U+001F separator keeps the three parts apart,
    /// so a value ending in "L=" cannot be confused with the next part.
    /// </summary>
    private static string BuildUninstallSignature(
        string? uninstall,
        string? installLocation,
        string? displayIcon)
        => $"U={uninstall ?? string.Empty}\u001FL={installLocation ?? string.Empty}\u001FI={displayIcon ?? string.Empty}";

    private static string GetValueFingerprint(RegistryKey key, string valueName)
    {
        // Callers pass names just returned by GetValueNames or checked with Contains, so the value
        // is expected to exist when its kind is read.
        var kind = key.GetValueKind(valueName);
        var raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Multi-strings are joined with U+001F and binary data becomes Base64, so the fingerprint
        // is one stable string; the value kind is hashed too, so the same text stored as REG_SZ
        // and REG_EXPAND_SZ gives different fingerprints.
        var encoded = raw switch
        {
            null => "<null>",
            byte[] bytes => Convert.ToBase64String(bytes),
            string[] strings => string.Join("\u001F", strings),
            _ => raw.ToString() ?? string.Empty
        };

        // Like the item ID, this yields 64 uppercase hex characters, and it is compared ordinally
        // in IsItemStillValid.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}|{encoded}")));
    }

    /// <summary>
    /// Checks Run, RunOnce and policy Run in all four hive and view combinations, both HKCU views
    /// included, and matches names case-insensitively. Only the name counts, so an approval whose
    /// Run value is itself orphaned is kept.
    /// </summary>
    private static bool StartupValueExistsAnywhere(string valueName)
    {
        // An empty name is reported as not existing anywhere.
        if (string.IsNullOrWhiteSpace(valueName)) return false;

        // Each call opens up to twelve keys, and the scan makes one call per StartupApproved
        // value.
        foreach (var target in EnumerateTargets())
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(target.Hive, target.View);
                foreach (var keyPath in new[] { RunPath, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run" })
                {
                    using var key = root.OpenSubKey(keyPath, false);
                    if (key is not null && key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Im Zweifel löschen wir eine übrig gebliebene Freigabe nicht.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The relative path is tried under HKCU and HKLM, each in the 64-bit and 32-bit views. For
    /// example, a key present only in the HKLM 32-bit view still counts as existing.
    /// </summary>
    private static bool RegistryKeyExistsAnyHiveView(string keyPath)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var key = root.OpenSubKey(keyPath, false);
                    if (key is not null) return true;
                }
                catch
                {
                    // An unreadable hive or view counts as "exists", so the registration is kept.
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Every kind not listed here, such as AppPathKey, UninstallKey and ApplicationRegistrationKey,
    /// is backed up and deleted as a whole key tree.
    /// </summary>
    private static bool IsValueKind(RegistryCleanupKind kind)
        => kind is RegistryCleanupKind.StartupValue
            or RegistryCleanupKind.CompatibilityLayerValue
            or RegistryCleanupKind.CompatibilityAssistantValue
            or RegistryCleanupKind.MuiCacheValue
            or RegistryCleanupKind.StartupApprovedValue
            or RegistryCleanupKind.RegisteredApplicationValue;

    /// <summary>
    /// Results are built lazily and only on enumeration. Callers stop as soon as one candidate
    /// exists, so later candidates may never be checked.
    /// </summary>
    private static IEnumerable<string> ExpandTextCandidates(string rawText, RegistryView view)
    {
        var trimmed = rawText.Trim();
        // Text that is only whitespace yields no candidates, so the calling helper reports nothing
        // as missing.
        if (trimmed.Length == 0) yield break;

        // Candidates are kept in a case-insensitive set, so expansions that differ only in case
        // are checked once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddCandidate(trimmed, candidates);

        // Either folder can come back empty; every replacement below checks for that and skips it,
        // so no candidate starts with a bare backslash.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // %ProgramFiles% is tried with the folder for this view first, then with both program
        // folders, because the same text can point to either depending on the process bitness; for
        // a 32-bit view it gives candidates under the x86 folder and the normal one.
        if (trimmed.Contains("%ProgramFiles%", StringComparison.OrdinalIgnoreCase))
        {
            // With ProgramFiles P and ProgramFilesX86 X, a 32-bit view yields the expanded
            // original, then X\..., then P\..., and the third replacement repeats X\... and is
            // dropped by the set.
            var preferred = view == RegistryView.Registry32 && !string.IsNullOrWhiteSpace(programFilesX86)
                ? programFilesX86
                : programFiles;

            if (!string.IsNullOrWhiteSpace(preferred))
            {
                AddCandidate(trimmed.Replace("%ProgramFiles%", preferred, StringComparison.OrdinalIgnoreCase), candidates);
            }

            if (!string.IsNullOrWhiteSpace(programFiles))
            {
                AddCandidate(trimmed.Replace("%ProgramFiles%", programFiles, StringComparison.OrdinalIgnoreCase), candidates);
            }

            if (!string.IsNullOrWhiteSpace(programFilesX86))
            {
                AddCandidate(trimmed.Replace("%ProgramFiles%", programFilesX86, StringComparison.OrdinalIgnoreCase), candidates);
            }
        }

        // %ProgramFiles(x86)% is replaced only when this process reports an x86 folder; otherwise
        // only the plain expansion of the original is tried.
        if (trimmed.Contains("%ProgramFiles(x86)%", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(programFilesX86))
        {
            AddCandidate(trimmed.Replace("%ProgramFiles(x86)%", programFilesX86, StringComparison.OrdinalIgnoreCase), candidates);
        }

        // %ProgramW6432% is mapped to this process's ProgramFiles folder.
        if (trimmed.Contains("%ProgramW6432%", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(programFiles))
        {
            AddCandidate(trimmed.Replace("%ProgramW6432%", programFiles, StringComparison.OrdinalIgnoreCase), candidates);
        }

        // The set keeps one entry per case-insensitive path, so no File.Exists check is repeated
        // for the same path.
        foreach (var candidate in candidates)
        {
            yield return candidate;
        }

        // Every candidate, including the replaced ones, passes through ExpandEnvironmentVariables,
        // which leaves unknown variable names as they are.
        static void AddCandidate(string text, HashSet<string> result)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Any remaining variables are expanded with this process's environment, including the
            // original text added first.
            var expanded = Environment.ExpandEnvironmentVariables(text);
            if (!string.IsNullOrWhiteSpace(expanded)) result.Add(expanded);
        }
    }

    private static string? ExtractExecutablePath(string command)
    {
        var trimmed = command.Trim();

        if (trimmed.Length == 0)
        {
            return null;
        }

        // A quoted command takes the text up to the closing quote; an empty or unclosed quote
        // yields null.
        if (trimmed[0] == '"')
        {
            // For example, "\"C:\A B\x.exe\" -q" gives "C:\A B\x.exe", while "\"\"" gives null
            // because the closing quote sits at index 1.
            var closingQuote = trimmed.IndexOf('"', 1);
            return closingQuote > 1 ? trimmed[1..closingQuote] : null;
        }

        // Unquoted commands are cut after the first .exe, .com, .cmd or .bat that ends the path
        // (end of text, whitespace or a quote follows), so paths with spaces and dotted folders
        // work: "C:\My App\a.exe /s" gives "C:\My App\a.exe".
        var match = Regex.Match(trimmed, @"\.(exe|com|cmd|bat)(?=$|[\s""])", RegexOptions.IgnoreCase);

        if (match.Success)
        {
            // The slice ends right after the extension, so arguments that follow are dropped.
            return trimmed[..(match.Index + match.Length)];
        }

        // Without a known extension the text up to the first space is used.
        var firstSpace = trimmed.IndexOf(' ');
        // For example, "C:\Tools\run /x" gives "C:\Tools\run", and text with no space is returned
        // whole.
        return firstSpace > 0 ? trimmed[..firstSpace] : trimmed;
    }


    /// <summary>
    /// Extracts a file path from values such as DisplayIcon or value names, allowing icon and
    /// library extensions and a trailing ",index".
    /// </summary>
    private static string? ExtractFileReference(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0) return null;

        if (trimmed[0] == '"')
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            // Quoted values use the same rule as ExtractExecutablePath, so an empty pair of quotes
            // gives null.
            return closingQuote > 1 ? trimmed[1..closingQuote] : null;
        }

        // A known extension counts only where the path ends after it: end of text, whitespace, a
        // quote or a comma, as in "shell32.dll,-21".
        var match = Regex.Match(trimmed, @"\.(exe|com|cmd|bat|dll|ico|cpl|scr|ocx)(?=$|[\s"",])", RegexOptions.IgnoreCase);
        // For example, "C:\Windows\x.dll,-21" gives "C:\Windows\x.dll".
        if (match.Success) return trimmed[..(match.Index + match.Length)];

        // Without a known extension only fully qualified text is taken, and a trailing comma is
        // removed.
        if (!Path.IsPathFullyQualified(trimmed)) return null;
        // For example, "C:\Data\tool," gives "C:\Data\tool"; relative text without a known
        // extension was already rejected above.
        return trimmed.TrimEnd(',');
    }

    /// <summary>
    /// True only for fully qualified non-UNC paths whose root exists and is a fixed drive; any
    /// exception returns false.
    /// </summary>
    private static bool IsSafeLocalFixedPath(string path)
    {
        try
        {
            // Rejects relative paths, drive-relative forms like "C:x.exe", and UNC paths that
            // start with two backslashes.
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return false;
            }

            var root = Path.GetPathRoot(path);

            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            // A missing root, such as an unplugged drive letter, is never treated as local, so its
            // files are never reported missing.
            if (!Directory.Exists(root))
            {
                return false;
            }

            // DriveInfo is created from the root, such as "C:\", and only Fixed counts, so
            // removable, network, optical and RAM drives never produce missing-file items.
            var drive = new DriveInfo(root);

            return drive.DriveType == DriveType.Fixed;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a DWORD, QWORD or number text; anything else, including a missing value, gives 0.
    /// </summary>
    private static int ReadInt(RegistryKey key, string name)
    {
        // Read with environment expansion. Only the exact value 1 matters to callers, so a missing
        // value, giving 0, leaves the entry in the scan.
        var raw = key.GetValue(name);

        return raw switch
        {
            int value => value,
            long value => (int)value,
            string text when int.TryParse(text, out var value) => value,
            _ => 0
        };
    }

    /// <summary>
    /// HKCU and HKLM are both read in the 64- and 32-bit views; on a 64-bit system the 32-bit view
    /// shows the redirected HKLM keys, while HKCU's keys are the same in both views.
    /// </summary>
    private static IEnumerable<(RegistryHive Hive, RegistryView View, string Text)> EnumerateTargets()
    {
        // The order is HKCU 64, HKCU 32, HKLM 64, HKLM 32. AnalyzeCore filters out HKCU 32, while
        // StartupValueExistsAnywhere uses all four.
        yield return (RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU");
        yield return (RegistryHive.CurrentUser, RegistryView.Registry32, "HKCU");
        yield return (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM");
        yield return (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM");
    }

    /// <summary>
    /// Any text other than "HKLM" maps to CurrentUser.
    /// </summary>
    private static RegistryHive ParseHive(string text)
        => string.Equals(text, "HKLM", StringComparison.OrdinalIgnoreCase)
            ? RegistryHive.LocalMachine
            : RegistryHive.CurrentUser;

    /// <summary>
    /// Only "32 Bit" maps to the 32-bit view; anything else maps to 64 bit, matching ViewText.
    /// </summary>
    private static RegistryView ParseView(string text)
        => string.Equals(text, "32 Bit", StringComparison.OrdinalIgnoreCase)
            ? RegistryView.Registry32
            : RegistryView.Registry64;

    /// <summary>
    /// These two texts appear in item locations and are stored in item.View; ParseView has to
    /// accept exactly these spellings to restore the view.
    /// </summary>
    private static string ViewText(RegistryView view)
        => view == RegistryView.Registry32 ? "32 Bit" : "64 Bit";

    /// <summary>
    /// Shared by every backup write; indented output keeps backup files readable in a text editor.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Root object of each backup file: a layout tag, creation time, machine and user, and one
    /// entry per backed-up item.
    /// </summary>
    private sealed class RegistryBackupDocument
    {
        public string Format { get; set; } = string.Empty;

        /// <summary>
        /// Set to DateTimeOffset.Now, so the local offset is written along with the time.
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; }

        public string MachineName { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public List<RegistryEntryBackup> Items { get; set; } = new();
    }

    /// <summary>
    /// Value kinds fill ValueName and ValueSnapshot; key kinds leave both null and fill
    /// KeySnapshot. Kind holds the enum name as text.
    /// </summary>
    private sealed class RegistryEntryBackup
    {
        /// <summary>
        /// The same ID the analysis produced, which links a backup entry to the item the caller
        /// selected.
        /// </summary>
        public string ItemId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Hive { get; set; } = string.Empty;

        public string View { get; set; } = string.Empty;

        public string KeyPath { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public string? ValueName { get; set; }

        public RegistryValueSnapshot? ValueSnapshot { get; set; }

        public RegistryKeySnapshot? KeySnapshot { get; set; }
    }

    /// <summary>
    /// One key level: its values plus named child snapshots, nested to the full depth captured by
    /// CaptureKey.
    /// </summary>
    private sealed class RegistryKeySnapshot
    {
        public List<RegistryValueSnapshot> Values { get; set; } = new();

        public List<RegistrySubKeySnapshot> SubKeys { get; set; } = new();
    }

    /// <summary>
    /// Pairs a child key's name with its recursive snapshot, because RegistryKeySnapshot itself has
    /// no name.
    /// </summary>
    private sealed class RegistrySubKeySnapshot
    {
        public string Name { get; set; } = string.Empty;

        public RegistryKeySnapshot Snapshot { get; set; } = new();
    }

    /// <summary>
    /// Which payload is filled depends on DataType: Binary and String use StringValue, StringArray
    /// uses StringArray, Int32 and Int64 use Int64Value, and Null uses none.
    /// </summary>
    private sealed class RegistryValueSnapshot
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The registry kind name from GetValueKind, such as DWord or ExpandString, kept separate
        /// from DataType.
        /// </summary>
        public string ValueKind { get; set; } = string.Empty;

        public string DataType { get; set; } = string.Empty;

        /// <summary>
        /// Holds Base64 text for binary data and the raw text for String and ExpandString values.
        /// </summary>
        public string? StringValue { get; set; }

        public long? Int64Value { get; set; }

        public string[]? StringArray { get; set; }
    }
}
