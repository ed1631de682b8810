/*
 * Runs Windows repair and diagnosis tools (DISM, SFC and PowerShell disk-image and image cmdlets)
 * as child processes, parses their console output and turns it into health reports or
 * OperationResult values. Each operation that changes the system follows the same order: an
 * administrator check, a JSON pre-repair snapshot that itself reruns the DISM diagnosis, a
 * transaction with one step carrying rollback hints, the tool run, and then completing or failing
 * that transaction with CancellationToken.None so the outcome is recorded even after cancellation.
 * RunProcessAsync and PumpAsync stream output line by line, send percentages to the progress
 * reporter and keep the text for phrase matching. Local ISO, WIM and ESD sources are resolved to
 * an install image and checked image by image against the running system. An ISO mounted here is
 * dismounted again in finally blocks.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Repair;

public sealed partial class WindowsRepairService : IWindowsRepairService
{
    /// <summary>
    /// Shared by every snapshot write in CreatePreRepairSnapshotAsync; the indentation changes only
    /// the layout of the JSON files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly IPrivilegeService _privileges;
    private readonly ITransactionService _transactions;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Snapshot JSON files go into a WindowsRepair subfolder of the configured backup path; the
    /// constructor creates it so later writes find it present.
    /// </summary>
    private readonly string _backupFolder;

    public WindowsRepairService(
        IPrivilegeService privileges,
        ITransactionService transactions,
        AppPaths paths,
        IAppLogger logger)
    {
        _privileges = privileges;
        _transactions = transactions;
        _logger = logger;
        _backupFolder = Path.Combine(paths.Backups, "WindowsRepair");
        // CreateDirectory leaves an existing folder as it is, so every new instance simply reuses
        // it.
        Directory.CreateDirectory(_backupFolder);
    }

    /// <summary>
    /// Read-only diagnosis with no administrator check. CheckHealth and AnalyzeComponentStore
    /// always both run, one after the other. The health state comes only from the CheckHealth text
    /// and exit code; the analysis adds its exit code to the summary and its output to the report.
    /// CreatePreRepairSnapshotAsync also calls this method, so each repair starts with these two
    /// DISM runs.
    /// </summary>
    public async Task<WindowsHealthReport> DiagnoseAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureWindows();

        progress?.Report(new WindowsRepairProgress(
            "DISM CheckHealth",
            0,
            "Komponentenspeicher-Schnellprüfung wird gestartet..."));

        var check = await RunProcessAsync(
            "dism.exe",
            [
                "/Online",
                "/Cleanup-Image",
                "/CheckHealth",
                "/NoRestart"
            ],
            "DISM CheckHealth",
            progress,
            cancellationToken);

        progress?.Report(new WindowsRepairProgress(
            "Komponentenspeicher analysieren",
            0,
            "Komponentenspeicher wird analysiert..."));

        var analyze = await RunProcessAsync(
            "dism.exe",
            [
                "/Online",
                "/Cleanup-Image",
                "/AnalyzeComponentStore",
                "/NoRestart"
            ],
            "DISM AnalyzeComponentStore",
            progress,
            cancellationToken);

        // Stdout and stderr are joined so a phrase printed to either stream is found; any non-zero
        // CheckHealth exit code gives Error before the text is examined.
        var state = DetermineHealthState(
            $"{check.StdOut}{Environment.NewLine}{check.StdErr}",
            check.ExitCode);

        // Unknown, meaning exit code 0 but no known phrase found, falls to the default orange
        // label.
        var colorLabel = state switch
        {
            WindowsComponentHealthState.Healthy => "Grün – keine Beschädigung erkannt",
            WindowsComponentHealthState.Repairable => "Orange – Beschädigung reparierbar",
            WindowsComponentHealthState.NotRepairable => "Rot – mit Standardquelle nicht reparierbar",
            WindowsComponentHealthState.Error => "Rot – Diagnose fehlgeschlagen",
            _ => "Orange – Ergebnis prüfen"
        };

        var summary = BuildDiagnosisSummary(
            state,
            check.ExitCode,
            analyze.ExitCode);

        progress?.Report(new WindowsRepairProgress(
            "Windows-Diagnose abgeschlossen",
            100,
            summary));

        return new WindowsHealthReport(
            state,
            colorLabel,
            summary,
            CleanOutput(check),
            CleanOutput(analyze),
            check.ExitCode,
            analyze.ExitCode);
    }

    /// <summary>
    /// Unlike the repair methods, this opens no transaction and writes no snapshot; the output is
    /// classified only after DISM exits with 0.
    /// </summary>
    public async Task<OperationResult> ScanHealthAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail(
                "DISM ScanHealth benötigt Administratorrechte.");
        }

        EnsureWindows();

        // ScanHealth ist kein Reparaturvorgang:
        // es vergleicht den Komponentenspeicher mit der Referenz und meldet
        // echte Beschädigungen. Es wird damit bewusst nichts am System geändert,
        // daher ist hierfür KEIN Vorher-Snapshot nötig.
        progress?.Report(new WindowsRepairProgress(
            "DISM ScanHealth",
            0,
            "Tiefenprüfung des Komponentenspeichers wird gestartet..."));

        var result = await RunProcessAsync(
            "dism.exe",
            [
                "/Online",
                "/Cleanup-Image",
                "/ScanHealth",
                "/NoRestart"
            ],
            "DISM ScanHealth",
            progress,
            cancellationToken);

        // A non-zero exit returns here, so the classification below never sees Error and its
        // default arm covers only Unknown.
        if (result.ExitCode != 0)
        {
            return OperationResult.Fail(
                $"DISM ScanHealth wurde mit Exitcode {result.ExitCode} beendet.",
                CleanOutput(result));
        }

        var state = DetermineHealthState(
            result.StdOut + Environment.NewLine + result.StdErr,
            result.ExitCode);

        // A clean result keeps the last 12 output lines and the other outcomes keep 16; Repairable
        // also points to the DISM repair action as the next step.
        return state switch
        {
            WindowsComponentHealthState.Healthy => OperationResult.Ok(
                "DISM ScanHealth abgeschlossen: Keine Beschädigung des Komponentenspeichers erkannt.",
                Tail(result, 12)),
            WindowsComponentHealthState.NotRepairable => OperationResult.Warn(
                "DISM ScanHealth hat eine nicht mit der Standardquelle reparierbare Beschädigung gemeldet.",
                Tail(result, 16)),
            WindowsComponentHealthState.Repairable => OperationResult.Warn(
                "DISM ScanHealth hat eine reparierbare Beschädigung erkannt.",
                "Als nächsten Schritt kann 'DISM reparieren' ausgeführt werden.\n\n" + Tail(result, 16)),
            _ => OperationResult.Ok(
                "DISM ScanHealth wurde erfolgreich abgeschlossen.",
                Tail(result, 16))
        };
    }

    /// <summary>
    /// Order matters here: the snapshot must exist before anything changes. A failed snapshot
    /// returns Fail before any transaction is created, so no open transaction is left behind.
    /// </summary>
    public async Task<OperationResult> RestoreHealthAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail(
                "DISM RestoreHealth benötigt Administratorrechte.");
        }

        EnsureWindows();

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Windows-Zustand wird vor der DISM-Reparatur dokumentiert..."));

        // The snapshot runs DiagnoseAsync internally, which adds two DISM processes before the
        // repair; its progress is not forwarded to this method's reporter.
        var snapshot = await CreatePreRepairSnapshotAsync(
            "DISM-RestoreHealth",
            cancellationToken);

        // When Created is true the tuple always carries a path, which the null-forgiving
        // snapshot.Path below relies on.
        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "DISM-Reparatur abgebrochen.",
                snapshot.Error);
        }

        var transaction = await _transactions.CreateAsync(
            "Windows – DISM RestoreHealth",
            cancellationToken);

        // The step stores case-insensitive rollback data: the snapshot file and the path of the
        // system DISM log under the Windows folder.
        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "DISM-RestoreHealth",
                Description = "Windows-Komponentenspeicher mit DISM /Online /Cleanup-Image /RestoreHealth reparieren.",
                Risk = RiskLevel.Orange,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["DismLog"] = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "Logs",
                        "DISM",
                        "dism.log")
                }
            },
            cancellationToken);

        // From here every exit closes the transaction: Complete on exit code 0, Fail on a non-zero
        // exit or an exception, and SafeFailAsync before a cancellation is rethrown.
        try
        {
            progress?.Report(new WindowsRepairProgress(
                "DISM RestoreHealth",
                0,
                "Komponentenspeicher wird repariert..."));

            var result = await RunProcessAsync(
                "dism.exe",
                [
                    "/Online",
                    "/Cleanup-Image",
                    "/RestoreHealth",
                    "/NoRestart"
                ],
                "DISM RestoreHealth",
                progress,
                cancellationToken);

            if (result.ExitCode != 0)
            {
                var details = CleanOutput(result);

                // Transaction updates use CancellationToken.None so the outcome is still recorded
                // when the caller's token has already fired.
                await _transactions.FailAsync(
                    transaction.Id,
                    $"DISM RestoreHealth fehlgeschlagen (Exitcode {result.ExitCode}).",
                    CancellationToken.None);

                return OperationResult.Fail(
                    $"DISM RestoreHealth wurde mit Exitcode {result.ExitCode} beendet.",
                    details,
                    true);
            }

            await _transactions.CompleteAsync(
                transaction.Id,
                "DISM RestoreHealth erfolgreich abgeschlossen.",
                CancellationToken.None);

            return OperationResult.Ok(
                "Windows-Komponentenspeicher wurde mit DISM repariert.",
                $"Vorher-Snapshot: {snapshot.Path}\n\n{Tail(result, 18)}");
        }
        catch (OperationCanceledException)
        {
            // The cancellation is rethrown after the transaction is marked failed, so callers
            // still see OperationCanceledException; when it came from RunProcessAsync, the DISM
            // process tree has already been killed.
            await SafeFailAsync(transaction.Id, "DISM RestoreHealth wurde abgebrochen.");
            throw;
        }
        catch (Exception exception)
        {
            // Other exceptions are logged and become a Fail result instead of propagating.
            _logger.Error("DISM RestoreHealth fehlgeschlagen.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            return OperationResult.Fail(
                "DISM RestoreHealth fehlgeschlagen.",
                exception.Message,
                true);
        }
    }

    /// <summary>
    /// Uses the same snapshot and transaction frame as RestoreHealthAsync, but judges the outcome
    /// mainly from phrases in the SFC report, with the exit code only as a fallback.
    /// </summary>
    public async Task<OperationResult> RunSfcAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail(
                "SFC /scannow benötigt Administratorrechte.");
        }

        EnsureWindows();

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Windows-Zustand wird vor der SFC-Reparatur dokumentiert..."));

        var snapshot = await CreatePreRepairSnapshotAsync(
            "SFC-Scannow",
            cancellationToken);

        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "SFC-Reparatur abgebrochen.",
                snapshot.Error);
        }

        var transaction = await _transactions.CreateAsync(
            "Windows – SFC /scannow",
            cancellationToken);

        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "SFC-Scannow",
                Description = "Geschützte Windows-Systemdateien prüfen und beschädigte Dateien aus dem Komponentenspeicher wiederherstellen.",
                Risk = RiskLevel.Orange,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["CbsLog"] = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "Logs",
                        "CBS",
                        "CBS.log")
                }
            },
            cancellationToken);

        try
        {
            progress?.Report(new WindowsRepairProgress(
                "SFC /scannow",
                0,
                "Windows-Systemdateien werden geprüft..."));

            var result = await RunProcessAsync(
                "sfc.exe",
                ["/scannow"],
                "SFC /scannow",
                progress,
                cancellationToken);

            // Lower-casing once lets the English and German phrase lists be written in lower case;
            // ContainsAny also ignores case.
            var text = (result.StdOut + Environment.NewLine + result.StdErr).ToLowerInvariant();

            var reportedFixed = ContainsAny(
                text,
                "successfully repaired",
                "erfolgreich repariert",
                "beschädigte dateien gefunden und erfolgreich repariert");

            var reportedNoViolations = ContainsAny(
                text,
                "did not find any integrity violations",
                "keine integritätsverletzungen gefunden",
                "keine integritätsverletzungen");

            var reportedUnfixable = ContainsAny(
                text,
                "unable to fix some of them",
                "einige davon konnten nicht repariert werden",
                "konnte einige der beschädigten dateien nicht reparieren");

            // Reparaturbericht ist autoritativer als Exitcodes:
            // teilweise reparierte Systeme sollen nicht als rot erscheinen.
            if (reportedUnfixable)
            {
                // An unfixable report fails the transaction but returns only a warning, even if
                // the same output also reports repairs or the exit code is 0.
                await _transactions.FailAsync(
                    transaction.Id,
                    "SFC konnte nicht alle beschädigten Systemdateien reparieren.",
                    CancellationToken.None);

                return OperationResult.Warn(
                    "SFC hat Beschädigungen gefunden, konnte aber nicht alles reparieren.",
                    "Als nächster Schritt empfiehlt sich DISM RestoreHealth und danach erneut SFC /scannow.\n\n" + Tail(result, 20));
            }

            // Example: exit code 1 with "successfully repaired" in the text passes on as success,
            // while exit code 1 with none of the listed phrases becomes Fail.
            if (result.ExitCode != 0 && !reportedFixed && !reportedNoViolations)
            {
                await _transactions.FailAsync(
                    transaction.Id,
                    $"SFC wurde mit Exitcode {result.ExitCode} beendet.",
                    CancellationToken.None);

                return OperationResult.Fail(
                    $"SFC /scannow wurde mit Exitcode {result.ExitCode} beendet.",
                    CleanOutput(result),
                    true);
            }

            // When several phrases appear, repaired wins over no violations, which wins over the
            // generic completion text.
            var message = reportedFixed
                ? "SFC hat beschädigte Windows-Systemdateien gefunden und repariert."
                : reportedNoViolations
                    ? "SFC hat keine Integritätsverletzungen gefunden."
                    : "SFC /scannow wurde abgeschlossen.";

            await _transactions.CompleteAsync(
                transaction.Id,
                message,
                CancellationToken.None);

            return OperationResult.Ok(
                message,
                $"Vorher-Snapshot: {snapshot.Path}\n\n{Tail(result, 20)}");
        }
        catch (OperationCanceledException)
        {
            await SafeFailAsync(transaction.Id, "SFC /scannow wurde abgebrochen.");
            throw;
        }
        catch (Exception exception)
        {
            _logger.Error("SFC /scannow fehlgeschlagen.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            return OperationResult.Fail(
                "SFC /scannow fehlgeschlagen.",
                exception.Message,
                true);
        }
    }

    /// <summary>
    /// Same frame as RestoreHealthAsync; only the DISM exit code decides success, and no output
    /// phrases are checked.
    /// </summary>
    public async Task<OperationResult> CleanupComponentStoreAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail(
                "Die Komponentenspeicher-Bereinigung benötigt Administratorrechte.");
        }

        EnsureWindows();

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Windows-Zustand wird vor der WinSxS-Bereinigung dokumentiert..."));

        var snapshot = await CreatePreRepairSnapshotAsync(
            "DISM-StartComponentCleanup",
            cancellationToken);

        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "Komponentenspeicher-Bereinigung abgebrochen.",
                snapshot.Error);
        }

        var transaction = await _transactions.CreateAsync(
            "Windows – Komponentenspeicher bereinigen",
            cancellationToken);

        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "DISM-StartComponentCleanup",
                Description = "Überholte Windows-Komponenten mit DISM /StartComponentCleanup bereinigen.",
                Risk = RiskLevel.Orange,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["DismLog"] = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "Logs",
                        "DISM",
                        "dism.log")
                }
            },
            cancellationToken);

        try
        {
            progress?.Report(new WindowsRepairProgress(
                "Komponentenspeicher bereinigen",
                0,
                "Überholte Windows-Komponenten werden bereinigt..."));

            var result = await RunProcessAsync(
                "dism.exe",
                [
                    "/Online",
                    "/Cleanup-Image",
                    "/StartComponentCleanup",
                    "/NoRestart"
                ],
                "DISM StartComponentCleanup",
                progress,
                cancellationToken);

            if (result.ExitCode != 0)
            {
                await _transactions.FailAsync(
                    transaction.Id,
                    $"StartComponentCleanup fehlgeschlagen (Exitcode {result.ExitCode}).",
                    CancellationToken.None);

                return OperationResult.Fail(
                    $"Komponentenspeicher-Bereinigung wurde mit Exitcode {result.ExitCode} beendet.",
                    CleanOutput(result));
            }

            await _transactions.CompleteAsync(
                transaction.Id,
                "Komponentenspeicher-Bereinigung erfolgreich abgeschlossen.",
                CancellationToken.None);

            return OperationResult.Ok(
                "Windows-Komponentenspeicher wurde bereinigt.",
                $"Vorher-Snapshot: {snapshot.Path}\n\n{Tail(result, 16)}");
        }
        catch (OperationCanceledException)
        {
            await SafeFailAsync(
                transaction.Id,
                "Komponentenspeicher-Bereinigung wurde abgebrochen.");
            throw;
        }
        catch (Exception exception)
        {
            _logger.Error("Komponentenspeicher-Bereinigung fehlgeschlagen.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            return OperationResult.Fail(
                "Komponentenspeicher-Bereinigung fehlgeschlagen.",
                exception.Message);
        }
    }

    /// <summary>
    /// Read-only check of a local ISO, WIM or ESD file. Bad input is thrown as an exception rather
    /// than returned. The file is resolved to its install image, every image index is read with
    /// DISM and compared to the running system, and the lowest compatible index becomes the
    /// suggestion. RestoreHealthFromSourceAsync calls this before repairing.
    /// </summary>
    public async Task<WindowsRepairSourceReport> AnalyzeRepairSourceAsync(
        string sourcePath,
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureWindows();

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException(
                "Es wurde keine Reparaturquelle ausgewählt.",
                nameof(sourcePath));
        }

        // The full path is used from here on, so the report, the ISO mount lookup and the file
        // check all see the same absolute path.
        sourcePath = Path.GetFullPath(sourcePath);

        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "Die ausgewählte Reparaturquelle wurde nicht gefunden.",
                sourcePath);
        }

        progress?.Report(new WindowsRepairProgress(
            "Reparaturquelle prüfen",
            null,
            $"Quelle wird geprüft: {Path.GetFileName(sourcePath)}"));

        // Resolution sits outside the try. If it throws, ResolveRepairSourceAsync has already
        // dismounted what it mounted, so the finally only handles successful resolutions.
        var resolution = await ResolveRepairSourceAsync(sourcePath, cancellationToken);

        try
        {
            // /English makes DISM print English property names, which the parsers below match; no
            // progress reporter is passed, so these listing runs send no output lines upward.
            var listResult = await RunProcessAsync(
                "dism.exe",
                [
                    "/Get-WimInfo",
                    "/WimFile:" + resolution.ImagePath,
                    "/English",
                    "/Format:List"
                ],
                "Abbilder lesen",
                null,
                cancellationToken);

            if (listResult.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"DISM konnte die Abbildliste nicht lesen (Exitcode {listResult.ExitCode}).\n" +
                    Tail(listResult, 12));
            }

            // An empty parse result leads to the PowerShell image listing; the analysis fails with
            // the DISM output tail only when that listing is empty as well.
            var indexEntries = ParseWimIndexList(CleanOutput(listResult));

            if (indexEntries.Count == 0)
            {
                indexEntries = await ReadImageIndexListFallbackAsync(resolution.ImagePath, cancellationToken);
            }

            if (indexEntries.Count == 0)
            {
                throw new InvalidOperationException(
                    "In der ausgewählten Quelle wurden keine Windows-Abbilder erkannt. DISM-Ausgabe:\n" +
                    Tail(listResult, 24));
            }

            // The running system's identity is read once and compared against every image.
            var current = ReadCurrentWindowsIdentity();
            var images = new List<WindowsRepairSourceImageInfo>();
            var position = 0;

            foreach (var entry in indexEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                position++;

                // Example: with 3 images the bar reports 33.3, 66.7 and 100; the clamp only guards
                // the range.
                progress?.Report(new WindowsRepairProgress(
                    "Reparaturquelle prüfen",
                    Math.Clamp(position * 100d / indexEntries.Count, 0, 100),
                    $"Abbild {entry.Index} wird geprüft: {entry.Name}"));

                var detailResult = await RunProcessAsync(
                    "dism.exe",
                    [
                        "/Get-WimInfo",
                        "/WimFile:" + resolution.ImagePath,
                        $"/Index:{entry.Index}",
                        "/English",
                        "/Format:List"
                    ],
                    $"Abbild {entry.Index} prüfen",
                    null,
                    cancellationToken);

                // A failed detail read still adds the image, marked incompatible with every
                // property null, so the report keeps one row per listed index.
                if (detailResult.ExitCode != 0)
                {
                    images.Add(new WindowsRepairSourceImageInfo(
                        entry.Index,
                        entry.Name,
                        null,
                        null,
                        null,
                        null,
                        null,
                        false,
                        $"Abbilddetails konnten nicht gelesen werden (Exitcode {detailResult.ExitCode})."));
                    continue;
                }

                // The image's properties stand from "Details for image" on: DISM's banner above it
                // carries the tool's own version.
                var detailOutput = CleanOutput(detailResult);
                // IndexOf gives -1 when the marker is missing; Math.Max turns that into 0 so the
                // whole output is kept.
                detailOutput = detailOutput[Math.Max(0, detailOutput.IndexOf("Details for image", StringComparison.OrdinalIgnoreCase))..];
                // The detail name overrides the list name, which stays as the fallback; German key
                // names are accepted alongside the English ones for description and architecture.
                var name = ParseDismProperty(detailOutput, "Name") ?? entry.Name;
                var description = ParseDismProperty(detailOutput, "Description", "Beschreibung");
                var edition = ParseDismProperty(detailOutput, "Edition");
                var architecture = ParseDismProperty(detailOutput, "Architecture", "Architektur");
                var version = ParseDismProperty(detailOutput, "Version");
                var language = ParseSourceLanguage(detailOutput);
                // Each image is judged on its own, and the result's text becomes the row's
                // compatibility explanation.
                var compatibility = EvaluateSourceCompatibility(
                    current,
                    name,
                    edition,
                    architecture,
                    version,
                    language);

                images.Add(new WindowsRepairSourceImageInfo(
                    entry.Index,
                    name,
                    description,
                    edition,
                    architecture,
                    version,
                    language,
                    compatibility.IsCompatible,
                    compatibility.Text));
            }

            // Images keep the ascending index order from the parsers, so the lowest compatible
            // index is suggested; the value is null when no image fits.
            var selectedIndex = images.FirstOrDefault(image => image.IsCompatible)?.Index;
            var summary = selectedIndex is null
                ? BuildNoCompatibleSourceSummary(current, images)
                : $"Passende Reparaturquelle gefunden: Index {selectedIndex.Value} – " +
                  $"{images.First(image => image.Index == selectedIndex.Value).Name}. " +
                  $"{images.First(image => image.Index == selectedIndex.Value).CompatibilityText}";

            progress?.Report(new WindowsRepairProgress(
                "Reparaturquelle geprüft",
                100,
                summary));

            return new WindowsRepairSourceReport(
                sourcePath,
                resolution.SourceType,
                Path.GetFileName(resolution.ImagePath),
                images,
                selectedIndex,
                summary);
        }
        finally
        {
            // Only an ISO mounted during this call is dismounted; one that was already attached
            // beforehand stays mounted.
            if (resolution.MountedByMiWinMa)
            {
                await TryDismountIsoAsync(resolution.OriginalPath);
            }
        }
    }

    /// <summary>
    /// Re-runs the full source analysis instead of trusting the caller's index: only an index the
    /// analysis marks compatible is repaired from. Then a snapshot, a transaction and a DISM
    /// RestoreHealth limited to that image follow, with the same transaction rules as
    /// RestoreHealthAsync.
    /// </summary>
    public async Task<OperationResult> RestoreHealthFromSourceAsync(
        string sourcePath,
        int imageIndex,
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail(
                "DISM-Reparatur mit lokaler Quelle benötigt Administratorrechte.");
        }

        EnsureWindows();

        WindowsRepairSourceReport report;

        try
        {
            // Any analysis exception, including a cancellation, becomes a Fail result here. The
            // analysis also dismounts an ISO it mounted, which is why the source is resolved again
            // below.
            report = await AnalyzeRepairSourceAsync(sourcePath, cancellationToken: cancellationToken);
        }
        catch (Exception exception)
        {
            return OperationResult.Fail(
                "Reparaturquelle konnte nicht geprüft werden.",
                exception.Message);
        }

        var selected = report.Images.FirstOrDefault(
            image => image.Index == imageIndex);

        // An unknown index and an incompatible one both stop here; the detail text prefers the
        // image's own compatibility explanation over the summary.
        if (selected is null || !selected.IsCompatible)
        {
            return OperationResult.Fail(
                "Die ausgewählte Windows-Quelle passt nicht eindeutig zum laufenden System.",
                selected?.CompatibilityText ?? report.Summary);
        }

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Windows-Zustand wird vor der lokalen DISM-Reparatur dokumentiert..."));

        var snapshot = await CreatePreRepairSnapshotAsync(
            "DISM-RestoreHealth-LocalSource",
            cancellationToken);

        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "DISM-Reparatur mit lokaler Quelle abgebrochen.",
                snapshot.Error);
        }

        var transaction = await _transactions.CreateAsync(
            "Windows – DISM mit lokaler Quelle",
            cancellationToken);

        // Besides the snapshot and the log, the step records the full source path, the index and
        // the image name used.
        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "DISM-RestoreHealth-LocalSource",
                Description = "Windows-Komponentenspeicher mit einer geprüften lokalen ISO/WIM/ESD-Quelle reparieren.",
                Risk = RiskLevel.Orange,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["SourcePath"] = Path.GetFullPath(sourcePath),
                    ["SourceIndex"] = imageIndex.ToString(CultureInfo.InvariantCulture),
                    ["SourceImage"] = selected.Name,
                    ["DismLog"] = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "Logs",
                        "DISM",
                        "dism.log")
                }
            },
            cancellationToken);

        // Declared outside the try so the finally can see whether an ISO was mounted. It stays
        // null when resolution throws, and in that case the resolver has already cleaned up.
        LocalRepairSourceResolution? resolution = null;

        try
        {
            resolution = await ResolveRepairSourceAsync(
                Path.GetFullPath(sourcePath),
                cancellationToken);

            // The source type follows the resolved image, so an ISO holding install.esd yields
            // esd. Example: image E:\sources\install.wim with index 6 gives
            // /Source:wim:E:\sources\install.wim:6.
            var sourceType = Path.GetExtension(resolution.ImagePath).Equals(".esd", StringComparison.OrdinalIgnoreCase)
                ? "esd"
                : "wim";

            var sourceArgument =
                $"/Source:{sourceType}:{resolution.ImagePath}:{imageIndex}";

            progress?.Report(new WindowsRepairProgress(
                "DISM mit lokaler Quelle",
                0,
                $"Reparatur mit {Path.GetFileName(resolution.ImagePath)}, Index {imageIndex} wird gestartet..."));

            // /LimitAccess keeps DISM from contacting Windows Update, so the chosen local image is
            // the only repair source.
            var result = await RunProcessAsync(
                "dism.exe",
                [
                    "/Online",
                    "/Cleanup-Image",
                    "/RestoreHealth",
                    sourceArgument,
                    "/LimitAccess",
                    "/NoRestart"
                ],
                "DISM lokale Quelle",
                progress,
                cancellationToken);

            if (result.ExitCode != 0)
            {
                await _transactions.FailAsync(
                    transaction.Id,
                    $"Lokales DISM RestoreHealth fehlgeschlagen (Exitcode {result.ExitCode}).",
                    CancellationToken.None);

                return OperationResult.Fail(
                    $"DISM mit lokaler Quelle wurde mit Exitcode {result.ExitCode} beendet.",
                    Tail(result, 24));
            }

            await _transactions.CompleteAsync(
                transaction.Id,
                "DISM mit lokaler Reparaturquelle erfolgreich abgeschlossen.",
                CancellationToken.None);

            return OperationResult.Ok(
                "Windows-Komponentenspeicher wurde mit der lokalen Reparaturquelle repariert.",
                $"Quelle: {Path.GetFileName(sourcePath)}\n" +
                $"Abbild: Index {imageIndex} – {selected.Name}\n" +
                $"Vorher-Snapshot: {snapshot.Path}\n\n" +
                Tail(result, 20));
        }
        catch (OperationCanceledException)
        {
            await SafeFailAsync(
                transaction.Id,
                "DISM mit lokaler Quelle wurde abgebrochen.");
            throw;
        }
        catch (Exception exception)
        {
            _logger.Error("DISM mit lokaler Reparaturquelle fehlgeschlagen.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            return OperationResult.Fail(
                "DISM mit lokaler Reparaturquelle fehlgeschlagen.",
                exception.Message);
        }
        finally
        {
            // False when resolution never finished, so nothing is dismounted in that case.
            if (resolution?.MountedByMiWinMa ?? false)
            {
                await TryDismountIsoAsync(resolution.OriginalPath);
            }
        }
    }

    /// <summary>
    /// Read-only rollback check with no administrator check. DISM reports the remaining uninstall
    /// window, the registry supplies the previous installation, and support data for the previous
    /// release is looked up. A failing DISM call is not thrown; it only makes the rollback
    /// unavailable.
    /// </summary>
    public async Task<WindowsRollbackReport> DiagnoseRollbackAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureWindows();

        progress?.Report(new WindowsRepairProgress(
            "Windows-Rollback prüfen",
            null,
            "Windows prüft, ob die vorherige Installation noch für ein Rollback vorhanden ist..."));

        var current = ReadCurrentWindowsIdentity();

        var result = await RunProcessAsync(
            "dism.exe",
            [
                "/Online",
                "/Get-OSUninstallWindow",
                "/English"
            ],
            "Windows-Rollback prüfen",
            null,
            cancellationToken);

        var output = CleanOutput(result);
        int? remainingDays = null;
        // Example: "Uninstall Window : 10" yields the value "10"; the first run of digits is
        // taken, so "10 days" would also give 10.
        var uninstallWindow = ParseDismProperty(output, "Uninstall Window");

        if (!string.IsNullOrWhiteSpace(uninstallWindow))
        {
            var match = Regex.Match(uninstallWindow, @"\d+", RegexOptions.CultureInvariant);

            if (match.Success && int.TryParse(
                    match.Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var days))
            {
                remainingDays = days;
            }
        }

        // Passing the current build lets the lookup skip Source OS entries that describe the build
        // installed now.
        var previous = ReadPreviousWindowsIdentity(current.Build);
        // Windows.old is looked for at the root of the drive holding the system directory; it only
        // changes the summary text, not availability.
        var windowsOldExists = Directory.Exists(Path.Combine(
            Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\",
            "Windows.old"));
        // remainingDays is an int?, and a lifted comparison with null is false. So a missing or
        // unparsed window, or 0 days, means unavailable even when DISM exits with 0.
        var available = result.ExitCode == 0 && remainingDays > 0;

        var previousRelease = previous?.DisplayVersion;

        // When the registry gave no display version but did give a build, the release name is
        // derived from the build.
        if (string.IsNullOrWhiteSpace(previousRelease) && !string.IsNullOrWhiteSpace(previous?.Build))
        {
            previousRelease = GetReleaseFromBuild(previous!.Build);
        }

        // The edition falls back to the current one when no previous installation was found.
        var support = GetWindowsSupportInfo(
            previousRelease,
            previous?.EditionId ?? current.EditionId,
            previous?.Build);

        // Example: product name Windows 11 Pro and display version 23H2 give "Windows 11 Pro
        // 23H2"; a blank display version leaves only the product name.
        var previousVersion = previous is null
            ? null
            : string.Join(
                " ",
                new[] { previous.ProductName, previous.DisplayVersion }
                    .Where(value => !string.IsNullOrWhiteSpace(value)));

        // The previous! below is reached only when previousVersion is non-blank, which requires
        // previous to be non-null.
        var summary = available
            ? $"Rollback verfügbar. Windows erlaubt die Rückkehr noch innerhalb eines Fensters von {remainingDays} Tag(en)." +
              (string.IsNullOrWhiteSpace(previousVersion)
                  ? string.Empty
                  : $" Vorherige Installation: {previousVersion} (Build {previous!.Build}).") +
              " " + support.Text
            : "Windows meldet derzeit kein nutzbares OS-Rollback auf die vorherige Installation." +
              (windowsOldExists
                  ? " Windows.old ist zwar vorhanden, Windows hat aber kein aktives Deinstallationsfenster gemeldet."
                  : string.Empty);

        progress?.Report(new WindowsRepairProgress(
            "Windows-Rollback geprüft",
            100,
            summary));

        return new WindowsRollbackReport(
            available,
            remainingDays,
            current.DisplayName,
            previousVersion,
            previous?.Build,
            windowsOldExists,
            support.State,
            support.EndDate,
            support.Text,
            summary,
            output);
    }

    /// <summary>
    /// Prepares the OS uninstall in a fixed order. Availability is checked again, then a snapshot
    /// and a driver export must both succeed, and only then is the transaction created and DISM
    /// /Initiate-OSUninstall run. Success leaves the transaction pending reboot, and the PC is not
    /// restarted here.
    /// </summary>
    public async Task<OperationResult> InitiateRollbackAsync(
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail(
                "Windows-Rollback benötigt Administratorrechte.");
        }

        EnsureWindows();

        // The progress reporter is passed through, so the rollback check's messages appear before
        // the preparation steps.
        var report = await DiagnoseRollbackAsync(progress, cancellationToken);

        if (!report.Available)
        {
            return OperationResult.Fail(
                "Windows-Rollback ist auf diesem System derzeit nicht verfügbar.",
                report.Summary);
        }

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Vor dem Rollback wird der aktuelle Windows-Zustand gesichert..."));

        var snapshot = await CreatePreRepairSnapshotAsync("Windows-OS-Rollback", cancellationToken);

        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "Windows-Rollback abgebrochen: Snapshot konnte nicht erstellt werden.",
                snapshot.Error);
        }

        progress?.Report(new WindowsRepairProgress(
            "Treiber sichern",
            null,
            "Drittanbieter-Treiber werden vor dem Rollback exportiert..."));

        // A failed driver export stops the rollback just as a failed snapshot does, before any
        // transaction exists.
        var driverBackup = await ExportDriverBackupAsync("OS-Rollback", cancellationToken);

        if (!driverBackup.Created)
        {
            return OperationResult.Fail(
                "Windows-Rollback abgebrochen: Treibersicherung fehlgeschlagen.",
                driverBackup.Error);
        }

        var transaction = await _transactions.CreateAsync(
            "Windows – Rollback auf vorherige Version",
            cancellationToken);

        // Risk is Red, unlike the orange repair steps; an unknown previous version or build is
        // stored as the text Unbekannt.
        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "OS-Uninstall-Rollback",
                Description = "Windows-eigene Rückkehr zur vorherigen Betriebssysteminstallation vorbereiten.",
                Risk = RiskLevel.Red,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["DriverBackup"] = driverBackup.Path!,
                    ["CurrentVersion"] = report.CurrentVersion,
                    ["PreviousVersion"] = report.PreviousVersion ?? "Unbekannt",
                    ["PreviousBuild"] = report.PreviousBuild ?? "Unbekannt",
                    ["SupportStatus"] = report.PreviousSupportText
                }
            },
            cancellationToken);

        try
        {
            progress?.Report(new WindowsRepairProgress(
                "Windows-Rollback vorbereiten",
                null,
                "Windows bereitet die Rückkehr zur vorherigen Installation vor. Es wird noch NICHT neu gestartet..."));

            // With CancellationToken.None the caller's token never kills this DISM run, because
            // RunProcessAsync kills the process tree only on cancellation. /NoRestart leaves the
            // reboot to the user.
            var result = await RunProcessAsync(
                "dism.exe",
                [
                    "/Online",
                    "/Initiate-OSUninstall",
                    "/NoRestart",
                    "/English"
                ],
                "Windows-Rollback vorbereiten",
                progress,
                CancellationToken.None);

            if (result.ExitCode != 0)
            {
                await _transactions.FailAsync(
                    transaction.Id,
                    $"Windows-Rollback konnte nicht vorbereitet werden (Exitcode {result.ExitCode}).",
                    CancellationToken.None);

                return OperationResult.Fail(
                    $"Windows-Rollback konnte nicht vorbereitet werden (Exitcode {result.ExitCode}).",
                    Tail(result, 20),
                    true);
            }

            // The transaction is marked pending reboot instead of completed, because the switch
            // back only takes effect at the next start.
            await _transactions.MarkPendingRebootAsync(
                transaction.Id,
                "Windows-Rollback wurde vorbereitet. Neustart und anschließende MiWinMa-Prüfung erforderlich.",
                CancellationToken.None);

            progress?.Report(new WindowsRepairProgress(
                "Rollback vorbereitet",
                100,
                "Rollback ist vorbereitet. Windows wurde nicht automatisch neu gestartet."));

            return OperationResult.Restart(
                "Windows-Rollback wurde vorbereitet.",
                $"Ziel: {report.PreviousVersion ?? "vorherige Windows-Installation"}\n" +
                $"{report.PreviousSupportText}\n\n" +
                $"Treiber-Sicherung: {driverBackup.Path}\n" +
                $"Snapshot: {snapshot.Path}\n\n" +
                "MiWinMa startet den PC absichtlich nicht automatisch neu.",
                true);
        }
        catch (Exception exception)
        {
            // There is no separate cancellation branch here: any exception is logged, fails the
            // transaction and returns Fail.
            _logger.Error("Windows-Rollback konnte nicht vorbereitet werden.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            return OperationResult.Fail(
                "Windows-Rollback konnte nicht vorbereitet werden.",
                exception.Message,
                true);
        }
    }

    /// <summary>
    /// Writes a JSON record of the current state before a change: a fresh DiagnoseAsync report,
    /// registry version data and the paths of the DISM and CBS logs. Every exception, including
    /// cancellation, is logged and returned as (false, null, message), so callers check Created
    /// instead of catching.
    /// </summary>
    private async Task<(bool Created, string? Path, string? Error)> CreatePreRepairSnapshotAsync(
        string action,
        CancellationToken cancellationToken)
    {
        try
        {
            // The diagnosis uses the caller's token; a cancellation there lands in the catch below
            // and comes back as a failed snapshot.
            var health = await DiagnoseAsync(cancellationToken: cancellationToken);
            var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            var payload = new
            {
                Timestamp = DateTimeOffset.Now,
                Action = action,
                WindowsVersion = ReadWindowsVersion(),
                ComponentHealth = health,
                DismLog = Path.Combine(systemRoot, "Logs", "DISM", "dism.log"),
                CbsLog = Path.Combine(systemRoot, "Logs", "CBS", "CBS.log")
            };

            // The file name joins a local timestamp, accurate to the second, with a GUID in N
            // format (32 hex digits), so two snapshots in the same second still get distinct
            // files.
            var path = Path.Combine(
                _backupFolder,
                $"WindowsRepair-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");

            await File.WriteAllTextAsync(
                path,
                JsonSerializer.Serialize(payload, JsonOptions),
                Encoding.UTF8,
                cancellationToken);

            return (true, path, null);
        }
        catch (Exception exception)
        {
            _logger.Error("Windows-Reparatur-Snapshot konnte nicht erstellt werden.", exception, "WindowsRepair");
            return (false, null, exception.Message);
        }
    }

    /// <summary>
    /// Builds an anonymous object that is used only for snapshot serialization. The build falls
    /// back from CurrentBuild to CurrentBuildNumber and then to the runtime's OS version. A missing
    /// registry key leaves every registry-based field null except ProductName, which starts from
    /// the text Windows.
    /// </summary>
    private static object ReadWindowsVersion()
    {
        using var version = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

        var build = version?.GetValue("CurrentBuild")?.ToString()
                    ?? version?.GetValue("CurrentBuildNumber")?.ToString()
                    ?? Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);

        // Architecture comes from the runtime and is lower-cased, for example x64.
        return new
        {
            ProductName = NormalizeWindowsProductName(
                version?.GetValue("ProductName")?.ToString() ?? "Windows",
                build),
            DisplayVersion = version?.GetValue("DisplayVersion")?.ToString(),
            Build = build,
            Revision = version?.GetValue("UBR")?.ToString(),
            EditionId = version?.GetValue("EditionID")?.ToString(),
            Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Maps DISM output to a health state. A non-zero exit code is always Error. Otherwise the
    /// phrase groups are checked in the order non-repairable, repairable, healthy, and the first
    /// group found wins. No match gives Unknown. English and German phrasings are both accepted.
    /// </summary>
    private static WindowsComponentHealthState DetermineHealthState(string output, int exitCode)
    {
        if (exitCode != 0)
        {
            return WindowsComponentHealthState.Error;
        }

        var text = output.ToLowerInvariant();

        if (ContainsAny(
                text,
                "component store cannot be repaired",
                "component store is non-repairable",
                "komponentenspeicher kann nicht repariert werden",
                "komponentenspeicher ist nicht reparierbar"))
        {
            return WindowsComponentHealthState.NotRepairable;
        }

        if (ContainsAny(
                text,
                "component store is repairable",
                "komponentenspeicher kann repariert werden",
                "komponentenspeicher ist reparierbar"))
        {
            return WindowsComponentHealthState.Repairable;
        }

        if (ContainsAny(
                text,
                "no component store corruption detected",
                "no component store corruption was detected",
                "keine beschädigung des komponentenspeichers erkannt",
                "es wurde keine beschädigung des komponentenspeichers erkannt"))
        {
            return WindowsComponentHealthState.Healthy;
        }

        return WindowsComponentHealthState.Unknown;
    }

    /// <summary>
    /// A failed CheckHealth dominates: its exit code alone forms the summary. Otherwise the state
    /// sentence is followed by the analysis outcome. For example, Healthy with analysis exit code 0
    /// gives the no-damage sentence plus the success note.
    /// </summary>
    private static string BuildDiagnosisSummary(
        WindowsComponentHealthState state,
        int checkExitCode,
        int analyzeExitCode)
    {
        if (checkExitCode != 0)
        {
            return $"DISM CheckHealth fehlgeschlagen (Exitcode {checkExitCode}).";
        }

        var stateText = state switch
        {
            WindowsComponentHealthState.Healthy => "Komponentenspeicher: keine Beschädigung erkannt.",
            WindowsComponentHealthState.Repairable => "Komponentenspeicher: Beschädigung erkannt und grundsätzlich reparierbar.",
            WindowsComponentHealthState.NotRepairable => "Komponentenspeicher: Beschädigung erkannt; Standard-Reparaturquelle reicht möglicherweise nicht aus.",
            _ => "Komponentenspeicher: DISM wurde ausgeführt; Ergebnis bitte in der Ausgabe prüfen."
        };

        return analyzeExitCode == 0
            ? $"{stateText} Speicheranalyse erfolgreich abgeschlossen."
            : $"{stateText} Speicheranalyse meldete Exitcode {analyzeExitCode}.";
    }

    /// <summary>
    /// Starts a console tool with each argument passed separately, streams stdout and stderr
    /// through PumpAsync into builders while forwarding progress, and returns the exit code and
    /// both texts. On cancellation the whole process tree is killed before the exception is
    /// rethrown; a start failure throws InvalidOperationException.
    /// </summary>
    private static async Task<ProcessResult> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string phase,
        IProgress<WindowsRepairProgress>? progress,
        CancellationToken cancellationToken)
    {
        // .NET exposes OEM code pages such as 850 only after CodePagesEncodingProvider is
        // registered; without it the GetEncoding call below would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Console tools such as DISM write in the OEM code page; SFC writes UTF-16 when its output
        // is redirected. Decoding with the matching encoding keeps umlauts intact for the phrase
        // matching.
        var outputEncoding = string.Equals(Path.GetFileName(fileName), "sfc.exe", StringComparison.OrdinalIgnoreCase)
            ? Encoding.Unicode
            : Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);

        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = outputEncoding,
            StandardErrorEncoding = outputEncoding,
            CreateNoWindow = true
        };

        // ArgumentList quotes each entry on its own, so a value with spaces, such as an image
        // path, stays one argument.
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        using var process = new Process
        {
            StartInfo = psi
        };

        // Process.Start returns false when no new process was started; that case becomes an
        // exception naming the tool.
        if (!process.Start())
        {
            throw new InvalidOperationException($"{fileName} konnte nicht gestartet werden.");
        }

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        // Both pipes are drained at the same time; reading only one could stall the child once the
        // other pipe's buffer fills. The two pumps may report progress concurrently.
        var stdoutTask = PumpAsync(process.StandardOutput, stdout, phase, progress, cancellationToken);
        var stderrTask = PumpAsync(process.StandardError, stderr, phase, progress, cancellationToken);

        try
        {
            // Waiting for the pumps after the exit ensures the builders hold the complete output
            // before the result is built.
            await process.WaitForExitAsync(cancellationToken);
            await Task.WhenAll(stdoutTask, stderrTask);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Killing the tree also ends any helper processes the tool started; errors,
                    // such as the process exiting in between, are ignored.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Best Effort.
            }

            throw;
        }

        return new ProcessResult(
            process.ExitCode,
            stdout.ToString(),
            stderr.ToString());
    }

    /// <summary>
    /// Reads lines until the end of the stream, checking cancellation before each read.
    /// Progress-only lines update the percentage and are dropped. Other lines go to the sink and
    /// are reported as progress text, together with any percentage they contain.
    /// </summary>
    private static async Task PumpAsync(
        StreamReader reader,
        StringBuilder sink,
        string phase,
        IProgress<WindowsRepairProgress>? progress,
        CancellationToken cancellationToken)
    {
        // DISM nutzt reine Progress-Zeilen wie
        // "[==========================100.0%==========================]".
        // Diese sind kein sinnvoller Fortschrittstext und sollen nur den
        // Prozentbalken füttern. Leerzeilen werden ebenfalls nicht angezeigt,
        // hier aber zusätzlich im Log von aufeinanderfolgenden Leerzeilen befreit.
        var previousWasBlank = false;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Passing the token to ReadLineAsync lets a cancellation also end the pump; the
            // exception then surfaces through Task.WhenAll in RunProcessAsync.
            var line = await reader.ReadLineAsync(cancellationToken);

            if (line is null)
            {
                break;
            }

            var trimmed = line.Trim();
            // The percentage is parsed before the progress-only check so that ordinary lines
            // mentioning a percentage also carry it.
            var percent = ParsePercent(trimmed);

            if (IsProgressOnlyLine(trimmed))
            {
                if (percent is double progressValue)
                {
                    progress?.Report(new WindowsRepairProgress(phase, progressValue, null));
                }

                continue;
            }

            // Example: text, blank, blank, text leaves one empty line between the two texts.
            // Blanks before any text add nothing because the sink is still empty. Progress-only
            // lines do not reset the blank flag.
            if (string.IsNullOrWhiteSpace(line))
            {
                if (!previousWasBlank && sink.Length > 0)
                {
                    sink.AppendLine();
                }

                previousWasBlank = true;
                continue;
            }

            previousWasBlank = false;
            // TrimEnd keeps the leading indentation of DISM's list output in the captured text.
            sink.AppendLine(line.TrimEnd());

            progress?.Report(new WindowsRepairProgress(
                phase,
                percent,
                trimmed));
        }
    }

    /// <summary>
    /// Example: "[=====  45.0%  =====]" matches, while "45.0% complete" does not, because the whole
    /// line must start with [ and end with ].
    /// </summary>
    private static bool IsProgressOnlyLine(string line)
    {
        return !string.IsNullOrWhiteSpace(line) &&
               DismProgressOnlyRegex().IsMatch(line);
    }

    /// <summary>
    /// Takes the first number of one to three digits followed by %, with a comma or dot for
    /// decimals. Example: "Verifying 45,5 %" gives 45.5. "1234%" gives null, because the lookbehind
    /// refuses to start inside a longer number. 250% is clamped to 100.
    /// </summary>
    private static double? ParsePercent(string line)
    {
        var match = PercentRegex().Match(line);

        if (!match.Success)
        {
            return null;
        }

        if (!double.TryParse(
                match.Groups[1].Value.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return null;
        }

        return Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// Joins trimmed stdout and stderr, skipping empty ones, and falls back to "Exitcode N" so
    /// callers always get a non-empty detail text.
    /// </summary>
    private static string CleanOutput(ProcessResult result)
    {
        var output = string.Join(
            Environment.NewLine,
            new[]
            {
                result.StdOut.Trim(),
                result.StdErr.Trim()
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return string.IsNullOrWhiteSpace(output)
            ? $"Exitcode {result.ExitCode}"
            : output;
    }

    private static string Tail(ProcessResult result, int maxLines)
    {
        var lines = CleanOutput(result)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return string.Join(
            Environment.NewLine,
            lines.TakeLast(maxLines));
    }

    /// <summary>
    /// WIM and ESD files are used directly, with type WIM or ESD and nothing mounted. An ISO is
    /// reused when it is already attached; otherwise it is mounted and flagged as owned. Its
    /// sources folder must hold install.wim or install.esd. If anything fails after mounting here,
    /// the ISO is dismounted before the exception is rethrown.
    /// </summary>
    private async Task<LocalRepairSourceResolution> ResolveRepairSourceAsync(
        string sourcePath,
        CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();

        if (extension is ".wim" or ".esd")
        {
            return new LocalRepairSourceResolution(
                sourcePath,
                sourcePath,
                extension[1..].ToUpperInvariant(),
                false);
        }

        // Any other extension, including none, is rejected before PowerShell is started.
        if (extension is not ".iso")
        {
            throw new InvalidOperationException(
                "Unterstützt werden ISO-, WIM- und ESD-Dateien.");
        }

        var driveLetter = await GetMountedIsoDriveAsync(sourcePath, cancellationToken);
        var mountedByMiWinMa = false;

        if (string.IsNullOrWhiteSpace(driveLetter))
        {
            driveLetter = await MountIsoAsync(sourcePath, cancellationToken);
            mountedByMiWinMa = true;
        }

        try
        {
            // Normalizes the letter: "e", "E" and "E:" all become E:\.
            var root = driveLetter.Trim().TrimEnd(':') + ":\\";
            var wim = Path.Combine(root, "sources", "install.wim");
            var esd = Path.Combine(root, "sources", "install.esd");

            // install.wim is preferred when both files exist.
            var image = File.Exists(wim)
                ? wim
                : File.Exists(esd)
                    ? esd
                    : null;

            if (image is null)
            {
                throw new InvalidOperationException(
                    "Die ISO enthält weder sources\\install.wim noch sources\\install.esd.");
            }

            return new LocalRepairSourceResolution(
                sourcePath,
                image,
                "ISO → " + Path.GetExtension(image)[1..].ToUpperInvariant(),
                mountedByMiWinMa);
        }
        catch
        {
            // Only an ISO mounted here is dismounted; a mount that already existed is left alone.
            if (mountedByMiWinMa)
            {
                await TryDismountIsoAsync(sourcePath);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns the drive letter of the ISO when it is already attached and has a lettered volume,
    /// and null otherwise. A non-zero PowerShell exit also yields null, which the resolver treats
    /// as not mounted before mounting the image itself.
    /// </summary>
    private static async Task<string?> GetMountedIsoDriveAsync(
        string isoPath,
        CancellationToken cancellationToken)
    {
        var result = await RunPowerShellIsoAsync(
            "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
            "$img=Get-DiskImage -ImagePath $env:MIWINMA_ISO_PATH -ErrorAction SilentlyContinue; " +
            "if($img -and $img.Attached){" +
            "$v=$img | Get-Volume | Where-Object DriveLetter | Select-Object -First 1; " +
            "if($v){Write-Output $v.DriveLetter}" +
            "}",
            isoPath,
            cancellationToken);

        return result.ExitCode == 0
            ? FirstDriveLetter(result.StdOut)
            : null;
    }

    /// <summary>
    /// Mounts the image and polls up to 30 times at 250 ms, about 7.5 seconds, for a lettered
    /// volume. With ErrorActionPreference set to Stop, any cmdlet error, like the final throw, ends
    /// the script with a non-zero exit code. That exit code becomes an InvalidOperationException
    /// with PowerShell's error text.
    /// </summary>
    private static async Task<string> MountIsoAsync(
        string isoPath,
        CancellationToken cancellationToken)
    {
        var result = await RunPowerShellIsoAsync(
            "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
            "$ErrorActionPreference='Stop'; " +
            "$img=Mount-DiskImage -ImagePath $env:MIWINMA_ISO_PATH -PassThru; " +
            "for($i=0;$i -lt 30;$i++){" +
            "$v=$img | Get-Volume | Where-Object DriveLetter | Select-Object -First 1; " +
            "if($v){Write-Output $v.DriveLetter; exit 0}; " +
            "Start-Sleep -Milliseconds 250}; " +
            "throw 'Für die eingebundene ISO wurde kein Laufwerksbuchstabe gefunden.'",
            isoPath,
            cancellationToken);

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                "ISO konnte nicht eingebunden werden. " +
                CleanPowerShellError(result));
        }

        return FirstDriveLetter(result.StdOut) ??
               throw new InvalidOperationException(
                   "ISO wurde eingebunden, aber es konnte kein Laufwerksbuchstabe ermittelt werden.");
    }

    /// <summary>
    /// Dismounts with CancellationToken.None so cleanup still runs after the caller was cancelled;
    /// all failures are swallowed, and the script itself ignores an image that is not mounted.
    /// </summary>
    private static async Task TryDismountIsoAsync(string isoPath)
    {
        try
        {
            await RunPowerShellIsoAsync(
                "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
                "Dismount-DiskImage -ImagePath $env:MIWINMA_ISO_PATH -ErrorAction SilentlyContinue | Out-Null",
                isoPath,
                CancellationToken.None);
        }
        catch
        {
            // Best Effort.
        }
    }

    /// <summary>
    /// Runs a PowerShell script with the ISO path in an environment variable and returns the exit
    /// code and both outputs. The scripts set UTF-8 console output, matching the UTF-8 decoding
    /// configured here. Unlike RunPowerShellImageAsync, a start failure throws.
    /// </summary>
    private static async Task<ProcessResult> RunPowerShellIsoAsync(
        string script,
        string isoPath,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-Command");
        startInfo.ArgumentList.Add(script);
        // The path reaches the script only through this environment variable, so quotes or spaces
        // in it never become part of the script text.
        startInfo.Environment["MIWINMA_ISO_PATH"] = isoPath;

        using var process = new Process { StartInfo = startInfo };

        if (!process.Start())
        {
            throw new InvalidOperationException("PowerShell konnte nicht gestartet werden.");
        }

        // Both streams are read to the end concurrently, starting before the wait, so neither pipe
        // can fill up and block PowerShell.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken);

            var exitCode = process.ExitCode;
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            return new ProcessResult(exitCode, stdout, stderr);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Best Effort.
            }

            throw;
        }
    }

    /// <summary>
    /// Returns the first output line that is a single letter after a trailing colon is trimmed,
    /// upper-cased; "e:" gives E. Other lines, such as warnings, are skipped, and if no such line
    /// exists the result is null.
    /// </summary>
    private static string? FirstDriveLetter(string output)
    {
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var value = line.Trim().TrimEnd(':');

            if (value.Length == 1 && char.IsLetter(value[0]))
            {
                return value.ToUpperInvariant();
            }
        }

        return null;
    }

    /// <summary>
    /// Places stderr before stdout and joins them with a space, falling back to "Exitcode N" when
    /// both are empty.
    /// </summary>
    private static string CleanPowerShellError(ProcessResult result)
    {
        var output = string.Join(
            " ",
            new[] { result.StdErr.Trim(), result.StdOut.Trim() }
                .Where(value => !string.IsNullOrWhiteSpace(value)));

        return string.IsNullOrWhiteSpace(output)
            ? $"Exitcode {result.ExitCode}"
            : output;
    }

    /// <summary>
    /// Reads DISM's list output as a small state machine. An Index line closes the previous entry
    /// and opens a new one, a Name line names the open entry, and lines before the first Index are
    /// ignored. Entries without a name become "Index N". Example: Index : 1, Name : Pro, Index : 2
    /// gives (1, Pro) and (2, Index 2).
    /// </summary>
    private static List<WimIndexEntry> ParseWimIndexList(string output)
    {
        var entries = new List<WimIndexEntry>();
        int? currentIndex = null;
        string? currentName = null;

        foreach (var raw in output.Split(['\r', '\n']))
        {
            // Trimming U+FEFF drops a byte order mark that can start the first line.
            var line = raw.Trim().TrimStart('\uFEFF');

            if (line.Length == 0)
            {
                continue;
            }

            var indexMatch = Regex.Match(
                line,
                @"^Index\s*:\s*(\d+)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (indexMatch.Success && int.TryParse(
                    indexMatch.Groups[1].Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var index))
            {
                if (currentIndex is not null)
                {
                    entries.Add(new WimIndexEntry(
                        currentIndex.Value,
                        string.IsNullOrWhiteSpace(currentName) ? $"Index {currentIndex.Value}" : currentName));
                }

                // currentName is reset so that a Name line from the previous block never carries
                // over to the new index.
                currentIndex = index;
                currentName = null;
                continue;
            }

            if (currentIndex is null)
            {
                continue;
            }

            var nameMatch = Regex.Match(
                line,
                @"^Name\s*:\s*(.+?)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (nameMatch.Success)
            {
                currentName = nameMatch.Groups[1].Value.Trim();
            }
        }

        // The last open entry is written only after the loop, because no further Index line closes
        // it.
        if (currentIndex is not null)
        {
            entries.Add(new WimIndexEntry(
                currentIndex.Value,
                string.IsNullOrWhiteSpace(currentName) ? $"Index {currentIndex.Value}" : currentName));
        }

        // Sprachbezeichnungen von DISM können bei einzelnen Formaten abweichen.
        // Notfalls nutzen wir mindestens die Indexzeilen als vollwertigen Fallback.
        if (entries.Count == 0)
        {
            // The All check skips repeated index numbers in this fallback pass.
            foreach (Match match in Regex.Matches(
                         output,
                         @"(?im)^\s*Index\s*:\s*(\d+)\s*$",
                         RegexOptions.CultureInvariant))
            {
                if (int.TryParse(
                        match.Groups[1].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var index) &&
                    entries.All(entry => entry.Index != index))
                {
                    entries.Add(new WimIndexEntry(index, $"Index {index}"));
                }
            }
        }

        // Sorting makes the image order ascending regardless of output order; the analysis relies
        // on this to pick the lowest compatible index.
        return entries.OrderBy(entry => entry.Index).ToList();
    }

    /// <summary>
    /// Lists images with the PowerShell image cmdlet as "index|name" lines. Any non-zero exit gives
    /// an empty list rather than an error, so the caller decides how to report that no images were
    /// found.
    /// </summary>
    private static async Task<List<WimIndexEntry>> ReadImageIndexListFallbackAsync(
        string imagePath,
        CancellationToken cancellationToken)
    {
        var result = await RunPowerShellImageAsync(
            "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
            "$ErrorActionPreference='Stop'; " +
            "Get-WindowsImage -ImagePath $env:MIWINMA_IMAGE_PATH | " +
            "ForEach-Object { Write-Output (([string]$_.ImageIndex) + '|' + ([string]$_.ImageName)) }",
            imagePath,
            cancellationToken);

        if (result.ExitCode != 0)
        {
            return new List<WimIndexEntry>();
        }

        var entries = new List<WimIndexEntry>();

        foreach (var line in result.StdOut.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // separator > 0 requires a non-empty index before the first |; any later | characters
            // stay part of the name.
            var separator = line.IndexOf('|');

            if (separator > 0 && int.TryParse(
                    line[..separator].Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var index))
            {
                var name = line[(separator + 1)..].Trim();
                entries.Add(new WimIndexEntry(
                    index,
                    string.IsNullOrWhiteSpace(name) ? $"Index {index}" : name));
            }
        }

        // Duplicate indexes keep their first line, and the result is sorted ascending, as in
        // ParseWimIndexList.
        return entries
            .GroupBy(entry => entry.Index)
            .Select(group => group.First())
            .OrderBy(entry => entry.Index)
            .ToList();
    }

    /// <summary>
    /// Same as RunPowerShellIsoAsync but with MIWINMA_IMAGE_PATH. A failed start returns exit code
    /// -1 with an error text instead of throwing, which the fallback reads as an empty list.
    /// </summary>
    private static async Task<ProcessResult> RunPowerShellImageAsync(
        string script,
        string imagePath,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-Command");
        startInfo.ArgumentList.Add(script);
        startInfo.Environment["MIWINMA_IMAGE_PATH"] = imagePath;

        using var process = new Process { StartInfo = startInfo };

        if (!process.Start())
        {
            return new ProcessResult(-1, string.Empty, "PowerShell konnte nicht gestartet werden.");
        }

        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken);

            var exitCode = process.ExitCode;
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            return new ProcessResult(exitCode, stdout, stderr);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Best Effort.
            }

            throw;
        }
    }

    /// <summary>
    /// Returns the value of the first line whose text before the first colon equals one of the
    /// keys, ignoring case. Example: "Version : 10.0.22631" with key Version gives 10.0.22631, and
    /// a value containing colons keeps them. A matching key with an empty value returns null
    /// without searching further.
    /// </summary>
    private static string? ParseDismProperty(string output, params string[] keys)
    {
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');

            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();

            if (!keys.Any(candidate => key.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var value = line[(separator + 1)..].Trim();

            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        return null;
    }

    /// <summary>
    /// Prefers an explicit default UI language property and reduces its value to a language code
    /// when one is present. Otherwise the first line that holds a language code and the word
    /// default or standard wins; for example, "de-DE (Default)" gives de-DE. No match returns null,
    /// which the compatibility check accepts.
    /// </summary>
    private static string? ParseSourceLanguage(string output)
    {
        var value = ParseDismProperty(
            output,
            "Default System UI Language",
            "Standardmäßige System-UI-Sprache",
            "Standardsprache der Benutzeroberfläche");

        if (!string.IsNullOrWhiteSpace(value))
        {
            return ExtractLanguageCode(value) ?? value;
        }

        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var code = ExtractLanguageCode(line);

            if (code is not null &&
                (line.Contains("default", StringComparison.OrdinalIgnoreCase) ||
                 line.Contains("standard", StringComparison.OrdinalIgnoreCase)))
            {
                return code;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches only codes shaped like de-DE: two lower-case letters, a hyphen and two upper-case
    /// letters, between word boundaries. de-de is not found because the match is case-sensitive.
    /// </summary>
    private static string? ExtractLanguageCode(string text)
    {
        var match = Regex.Match(
            text,
            @"\b[a-z]{2}-[A-Z]{2}\b",
            RegexOptions.CultureInvariant);

        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Checks edition, architecture, build and language, collecting problems and matches
    /// separately. Any problem makes the image incompatible, and the text then lists only the
    /// problems. Otherwise the matches are joined with commas and end in a period, for example
    /// "Edition passt, Architektur passt, Build 22631 passt, Sprache de-DE passt."
    /// </summary>
    private static (bool IsCompatible, string Text) EvaluateSourceCompatibility(
        CurrentWindowsIdentity current,
        string name,
        string? edition,
        string? architecture,
        string? version,
        string? language)
    {
        var problems = new List<string>();
        var matches = new List<string>();

        // EditionMatches also receives the image name; a failure message shows the edition, or the
        // image name when no edition was read.
        if (!EditionMatches(current.EditionId, edition, name))
        {
            problems.Add($"Edition passt nicht ({edition ?? name} statt {current.EditionId}).");
        }
        else
        {
            matches.Add("Edition passt");
        }

        // A missing architecture or version counts as a problem, while a missing language below
        // only adds a note to the matches.
        if (string.IsNullOrWhiteSpace(architecture))
        {
            problems.Add("Architektur der Quelle konnte nicht bestimmt werden.");
        }
        else if (!ArchitectureMatches(current.Architecture, architecture))
        {
            problems.Add($"Architektur passt nicht ({architecture} statt {current.Architecture}).");
        }
        else
        {
            matches.Add("Architektur passt");
        }

        if (string.IsNullOrWhiteSpace(version))
        {
            problems.Add("Build der Quelle konnte nicht bestimmt werden.");
        }
        else
        {
            // The parsed build is first compared with the current one exactly. Only if that fails
            // does BuildsShareServicingFamily get a chance, and that case still counts as a match.
            var build = ParseBuild(version);

            if (build is null)
            {
                problems.Add($"Build der Quelle konnte aus '{version}' nicht bestimmt werden.");
            }
            else if (string.Equals(build, current.Build, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add($"Build {current.Build} passt");
            }
            else if (BuildsShareServicingFamily(current.Build, build))
            {
                matches.Add($"Build {build}/{current.Build}: gemeinsame Windows-11-24H2/25H2-Servicing-Basis");
            }
            else
            {
                problems.Add($"Build passt nicht ({version} statt Build {current.Build}).");
            }
        }

        if (string.IsNullOrWhiteSpace(language))
        {
            matches.Add("Quellsprache nicht eindeutig ausgewiesen");
        }
        else if (!language.Equals(current.Language, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add($"Sprache passt nicht ({language} statt {current.Language}).");
        }
        else
        {
            matches.Add($"Sprache {current.Language} passt");
        }

        // Problems are joined with spaces because each one already ends with a period.
        return problems.Count != 0
            ? (false, string.Join(" ", problems))
            : (true, string.Join(", ", matches) + ".");
    }

    /// <summary>
    /// Marks a transaction failed with CancellationToken.None and swallows any error, so a cleanup
    /// path never replaces the original exception or result.
    /// </summary>
    private async Task SafeFailAsync(Guid id, string message)
    {
        try
        {
            await _transactions.FailAsync(id, message, CancellationToken.None);
        }
        catch
        {
            // Best Effort.
        }
    }

    /// <summary>
    /// Each value is searched for case-insensitively; an empty list of values returns false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
    {
        return values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each public operation calls this before starting any process, so non-Windows hosts get
    /// PlatformNotSupportedException first.
    /// </summary>
    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Windows-Systemreparatur ist nur unter Windows verfügbar.");
        }
    }

    /// <summary>
    /// Finds the newest Source OS registry record whose build differs from the running one and
    /// turns it into an identity. Names without a parsable date, including names without " on ",
    /// sort as DateTime.MinValue and so come last. Any exception while reading the registry, a
    /// missing Setup key, or no differing record all end in null.
    /// </summary>
    private static PreviousWindowsIdentity? ReadPreviousWindowsIdentity(string currentBuild)
    {
        try
        {
            using var setup = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup");
            if (setup is null) return null;
            // "Source OS" subkeys are scanned newest first by the date in their name, for example
            // "Source OS (Updated on 5/16/2023 09:13:27)", and the first one whose build differs
            // from the current build is taken.
            foreach (var name in setup.GetSubKeyNames().Where(name => name.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase)).OrderByDescending(name => DateTime.TryParse(name.Split(" on ").Last().TrimEnd(')'), CultureInfo.InvariantCulture, DateTimeStyles.None, out var updated) ? updated : DateTime.MinValue))
            {
                using var key = setup.OpenSubKey(name);
                // Both build value names are tried, as in ReadWindowsVersion.
                var build = key?.GetValue("CurrentBuild")?.ToString() ?? key?.GetValue("CurrentBuildNumber")?.ToString();
                if (string.IsNullOrWhiteSpace(build) || build.Equals(currentBuild, StringComparison.OrdinalIgnoreCase)) continue;
                var productName = NormalizeWindowsProductName(key?.GetValue("ProductName")?.ToString() ?? "Windows", build);
                // The display version falls back to ReleaseId and then to a release derived from
                // the build; a missing edition becomes an empty string.
                var display = key?.GetValue("DisplayVersion")?.ToString() ?? key?.GetValue("ReleaseId")?.ToString() ?? GetReleaseFromBuild(build);
                var edition = key?.GetValue("EditionID")?.ToString() ?? string.Empty;
                return new(productName, display, edition, build);
            }
        }
        catch { }
        return null;
    }
}
