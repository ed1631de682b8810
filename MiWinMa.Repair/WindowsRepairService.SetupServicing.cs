/*
 * Prepares and starts a Windows in-place repair, upgrade or interactive downgrade from a full ISO.
 * AnalyzeInPlaceSourceAsync reads the ISO's images through AnalyzeRepairSourceAsync and picks a
 * target by edition, architecture and language. It runs setup.exe in scan-only mode and combines
 * the exit code with a build comparison into a mode and two start flags. StartInPlaceRepairAsync
 * and StartInteractiveDowngradeAsync each run that preflight again and require the caller's index
 * to equal its target. They then take a snapshot and a driver export, record a transaction step,
 * and run setup with /noreboot, leaving the ISO mounted on success. The static helpers below map
 * builds to releases and releases to support dates, and compare editions and architectures.
 * AnalyzeRepairSourceAsync and EvaluateSourceCompatibility also use these helpers.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Repair;

public sealed partial class WindowsRepairService
{
    /// <summary>
    /// Preflight for setup.exe runs setup only with /compat scanonly, so nothing is installed. It
    /// works with a full ISO only and returns which of the paths are allowed.
    /// </summary>
    public async Task<WindowsInPlacePreflightReport> AnalyzeInPlaceSourceAsync(
        string sourcePath,
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // EnsureWindows throws PlatformNotSupportedException before any path check, so on other
        // systems the caller never sees the file errors below.
        EnsureWindows();

        // A null or blank path lands here too, so it gives FileNotFoundException rather than the
        // ArgumentException that AnalyzeRepairSourceAsync throws for the same input.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "Die ausgewählte Windows-ISO wurde nicht gefunden.",
                sourcePath);
        }

        // The extension is checked before any mount or DISM run. WIM and ESD files, which
        // ResolveRepairSourceAsync would accept, are refused here because setup.exe can only come
        // from the mounted ISO.
        if (!Path.GetExtension(sourcePath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Für eine In-Place-/Hardcore-Reparatur wird eine vollständige Windows-ISO mit setup.exe benötigt. WIM/ESD reicht dafür nicht aus.");
        }

        // Only this one message is shown while the source analysis runs, because
        // AnalyzeRepairSourceAsync below is called without a progress argument and its per-image
        // reports are not forwarded.
        progress?.Report(new WindowsRepairProgress(
            "In-Place-Quelle prüfen",
            null,
            "Windows-ISO und Zielabbild werden geprüft..."));

        // The ISO is mounted and dismounted once for the image analysis and then resolved again
        // below, because setup.exe has to be reached on the mounted drive.
        var sourceReport = await AnalyzeRepairSourceAsync(sourcePath, cancellationToken: cancellationToken);
        // The running system's identity is read from the registry again on each call, so edition,
        // build and UI language reflect the current state, not a cached one.
        var current = ReadCurrentWindowsIdentity();

        // Bevorzugt ein exakt passendes Abbild.
        // Falls mehrere Indexe passen, nehmen wir zuerst denselben Sprachabbild-Kandidaten.
        var candidates = sourceReport.Images
            .Where(image => EditionMatches(current.EditionId, image.Edition, image.Name))
            .Where(image => !string.IsNullOrWhiteSpace(image.Architecture) &&
                            ArchitectureMatches(current.Architecture, image.Architecture))
            .OrderBy(image => image.Index)
            .ToList();

        // The candidate filter checks only edition and architecture, so language and build play no
        // part here. If this exception is thrown, it is not caught in either Start method, because
        // both call the preflight outside their try blocks.
        if (candidates.Count == 0)
        {
            throw new InvalidOperationException(
                $"Die ISO enthält kein Abbild mit passender Edition und Architektur für {current.DisplayName} ({current.Architecture}).");
        }

        // The ISO is resolved a second time. If the user had already attached it, its existing
        // drive is reused and MountedByMiWinMa stays false, so the finally block leaves it
        // attached.
        var resolution = await ResolveRepairSourceAsync(Path.GetFullPath(sourcePath), cancellationToken);

        try
        {
            // GetSetupPath throws when setup.exe is missing from the ISO root. The finally block
            // still dismounts a mount made here.
            var setupPath = GetSetupPath(resolution);
            // ReadSetupBuild returns null on any error, so a missing or unreadable version leaves
            // only the image version as the build source.
            var setupBuild = ReadSetupBuild(setupPath);
            // For an ImagePath such as E:\sources\install.wim, the root is E:\, and lang.ini is
            // looked up under E:\sources.
            var mediaLanguage = ReadMediaLanguage(Path.GetPathRoot(resolution.ImagePath));

            WindowsRepairSourceImageInfo? target = null;

            foreach (var candidate in candidates)
            {
                // If the image gives no language, the first language listed in the medium's
                // lang.ini is used instead.
                var language = candidate.Language ?? mediaLanguage;

                // A candidate with an unknown language is accepted. Otherwise the first candidate
                // with the running UI language is taken, and failing both, the lowest index.
                if (string.IsNullOrWhiteSpace(language) ||
                    language.Equals(current.Language, StringComparison.OrdinalIgnoreCase))
                {
                    target = candidate;
                    break;
                }
            }

            target ??= candidates[0];

            var targetLanguage = target.Language ?? mediaLanguage;
            // Every candidate already passed EditionMatches and ArchitectureMatches with the same
            // arguments, so for a target taken from candidates these two flags come out true. They
            // are stored in the report as separate fields.
            var editionMatches = EditionMatches(current.EditionId, target.Edition, target.Name);
            var architectureMatches = !string.IsNullOrWhiteSpace(target.Architecture) &&
                                      ArchitectureMatches(current.Architecture, target.Architecture);
            // Unlike the selection loop, an unknown language counts as a mismatch here. A target
            // chosen only because its language was unknown therefore fails sourceMatches, which
            // blocks both the automatic and the interactive path.
            var languageMatches = !string.IsNullOrWhiteSpace(targetLanguage) &&
                                  targetLanguage.Equals(current.Language, StringComparison.OrdinalIgnoreCase);
            // ParseBuild needs at least three dotted numbers. For example, "10.0.22631.2428" gives
            // "22631", while a value such as "10.0" gives null and lets setupBuild take over
            // below.
            var targetBuild = !string.IsNullOrWhiteSpace(target.Version)
                ? ParseBuild(target.Version)
                : null;

            // The image's own version is preferred. The file version of setup.exe is used only
            // when that is missing.
            var sourceBuild = targetBuild ?? setupBuild;
            // The file name is searched first, then the image name, then the description. For
            // example, an ISO named Win11_24H2_x64.iso gives "24H2" even if the image texts name
            // no release.
            var sourceReleaseHint = DetectReleaseHint(sourcePath, target.Name, target.Description);

            // Builds are compared as integers. For example, current 26100 with source 26200 gives
            // Upgrade, and current 26200 with source 26100 gives Downgrade, which may become
            // RepairSameVersion below once setup accepts it. A null sourceBuild gives Unknown.
            var mode = DetermineInPlaceMode(current.Build, sourceBuild);
            // Compat logs go to their own subfolder of the service's backup folder, and the
            // timestamp plus a GUID keeps two scans in the same second from sharing one zip name.
            var compatLogFolder = Path.Combine(_backupFolder, "SetupCompat");
            Directory.CreateDirectory(compatLogFolder);
            var compatLog = Path.Combine(compatLogFolder, $"SetupCompat-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");

            progress?.Report(new WindowsRepairProgress(
                "Windows-Setup-Kompatibilität",
                null,
                "Windows Setup führt jetzt nur den Kompatibilitätsscan aus. Es wird nichts installiert..."));

            // The caller's token is passed here, so a cancel during the scan kills the setup
            // process tree and the exception leaves through the finally block, which dismounts the
            // ISO.
            var setup = await RunProcessAsync(
                setupPath,
                [
                    "/auto", "upgrade",
                    "/quiet",
                    "/compat", "scanonly",
                    "/dynamicupdate", "disable",
                    "/eula", "accept",
                    "/imageindex", target.Index.ToString(CultureInfo.InvariantCulture),
                    "/copylogs", compatLog
                ],
                "Windows-Setup-Kompatibilität",
                progress,
                cancellationToken);

            // Setup's exit codes are HRESULT-style, so they are compared as unsigned values.
            var exitCode = unchecked((uint)setup.ExitCode);
            // Besides 0, only 0xC1900210 counts as passed. For example, 0xC1900208 does not allow
            // the path to continue.
            var canContinue = setup.ExitCode == 0 ||
                              exitCode == 0xC1900210;

            // These three codes are the only ones that block the interactive downgrade below. Any
            // other nonzero code still leaves that path open.
            var tooOld = exitCode == 0xC1900200;
            var diskSpace = exitCode == 0xC190020E;
            var noMatchingImage = exitCode == 0xC1900215;

            // The text is built from the signed exit code. DescribeSetupCompatibilityExitCode
            // performs the same unsigned cast internally.
            var setupText = DescribeSetupCompatibilityExitCode(setup.ExitCode);

            // A 26100/26200 pair that setup accepts is treated as a repair of the same family, not
            // as a downgrade.
            if (canContinue && mode == WindowsInPlaceMode.Downgrade &&
                !string.IsNullOrWhiteSpace(sourceBuild) &&
                BuildsShareServicingFamily(current.Build, sourceBuild))
            {
                // Only the pair current 26200 with source 26100 can reach this line. Equal builds
                // are already RepairSameVersion, and 26100 to 26200 is Upgrade, not Downgrade.
                mode = WindowsInPlaceMode.RepairSameVersion;
            }

            // For example, a hint of "25H2" is used as is. Without a hint, build 22631 maps to
            // "23H2". An unmapped build falls through to the fixed text, which
            // GetWindowsSupportInfo then reports as not in its table.
            var releaseBasis = sourceReleaseHint
                              ?? GetReleaseFromBuild(sourceBuild)
                              ?? "Unbekannte Version";
            // A release named in the file name or image text wins over the measured build for the
            // support lookup. For example, "24H2" gives 26100.
            var releaseBuild = CanonicalBuildForRelease(sourceReleaseHint) ?? sourceBuild;
            // When no hint was found and setup accepted a 26100/26200 pair, both the release name
            // and the support build follow the running system. For example, current 26200 with
            // media 26100 gives "25H2" and build 26200.
            if (sourceReleaseHint is null && canContinue &&
                mode == WindowsInPlaceMode.RepairSameVersion &&
                !string.IsNullOrWhiteSpace(sourceBuild) &&
                BuildsShareServicingFamily(current.Build, sourceBuild))
            {
                releaseBasis = GetReleaseFromBuild(current.Build) ?? releaseBasis;
                releaseBuild = current.Build;
            }
            // The release build is passed as well, because GetWindowsSupportInfo rates build 19045
            // on its own before looking at the release name.
            var support = GetWindowsSupportInfo(releaseBasis, current.EditionId, releaseBuild);
            // All three must hold. An edition or architecture mismatch cannot occur for this
            // target, so in practice this condition turns on the language check.
            var sourceMatches = editionMatches && architectureMatches && languageMatches;
            // allowAutomatic needs setup to have passed and a mode of Upgrade or
            // RepairSameVersion, so Unknown builds never allow it, whatever setup reports.
            var allowAutomatic = sourceMatches && canContinue &&
                                 mode != WindowsInPlaceMode.Downgrade && mode != WindowsInPlaceMode.Unknown;
            // Even when everything else passes, the automatic path is refused for a target build
            // of 28000 when the system is on any other build.
            var canStartAutomaticRepair = allowAutomatic && !IsBlockedExistingDeviceUpgrade(current.Build, releaseBuild);
            // An interactive downgrade needs matching media and must not be stopped by the
            // too-old, disk-space or no-image codes. Other setup codes do not block it.
            var canStartInteractiveDowngrade = sourceMatches && mode == WindowsInPlaceMode.Downgrade &&
                                               !tooOld && !diskSpace && !noMatchingImage;

            // Unknown and any other value share the last label, so the summary never names a mode
            // that was not determined.
            var modeName = mode switch
            {
                WindowsInPlaceMode.RepairSameVersion => "In-Place-Reparatur / gleiche Windows-Familie",
                WindowsInPlaceMode.Upgrade => "In-Place-Upgrade",
                WindowsInPlaceMode.Downgrade => "Downgrade auf ältere Windows-Version",
                _ => "Unbekannter Installationsweg"
            };

            // The summary starts with the mode, the index and the image name, and then names the
            // target release and build that were used for the support lookup.
            var summaryBuilder = new StringBuilder();
            summaryBuilder.Append($"{modeName}: Index {target.Index} – {target.Name}. ");
            summaryBuilder.Append($"Ziel: {releaseBasis}");
            if (!string.IsNullOrWhiteSpace(releaseBuild))
            {
                summaryBuilder.Append($" (Build {releaseBuild})");
            }
            // The media build is shown only when it differs from the support build. For example, a
            // "23H2" hint with media build 22631 shows no bracket, while the 26200/26100 case
            // above shows [Medien-/Servicing-Basis 26100].
            if (!string.IsNullOrWhiteSpace(sourceBuild) && !string.Equals(sourceBuild, releaseBuild, StringComparison.OrdinalIgnoreCase))
            {
                summaryBuilder.Append($" [Medien-/Servicing-Basis {sourceBuild}]");
            }
            summaryBuilder.Append($". {support.Text} ");
            summaryBuilder.Append($"Windows-Setup-Prüfung: {setupText}");

            // An Upgrade or RepairSameVersion that is not cleared for automatic start gets neither
            // of these two sentences. Only setup's own text then explains the refusal.
            if (canStartAutomaticRepair)
            {
                summaryBuilder.Append(" Apps, Einstellungen und persönliche Daten können über den geprüften /Auto Upgrade-Weg beibehalten werden.");
            }
            else if (mode == WindowsInPlaceMode.Downgrade)
            {
                summaryBuilder.Append(" Ein Downgrade mit garantiertem Erhalt aller Apps wird von Windows Setup nicht als normaler In-Place-Upgradepfad angeboten; MiWinMa kann dafür nur den interaktiven Setup-Weg öffnen.");
            }

            var summary = summaryBuilder.ToString();

            progress?.Report(new WindowsRepairProgress(
                "In-Place-Prüfung abgeschlossen",
                100,
                summary));

            // Both allowAutomatic and canStartAutomaticRepair are returned, and they differ only
            // when IsBlockedExistingDeviceUpgrade applies. The exit code goes in twice: as the raw
            // int and as an eight-digit hex string of its unsigned value.
            return new WindowsInPlacePreflightReport(
                sourcePath,
                target.Index,
                target.Name,
                target.Version,
                releaseBuild,
                releaseBasis,
                mode,
                modeName,
                support.State,
                support.EndDate,
                support.Text,
                editionMatches,
                architectureMatches,
                languageMatches,
                allowAutomatic,
                canStartAutomaticRepair,
                canStartInteractiveDowngrade,
                setup.ExitCode,
                $"0x{exitCode:X8}",
                setupText,
                compatLog,
                summary);
        }
        finally
        {
            // ResolveRepairSourceAsync either returns or throws, so resolution is never null here.
            if (resolution?.MountedByMiWinMa ?? false)
            {
                await TryDismountIsoAsync(resolution.OriginalPath);
            }
        }
    }

    /// <summary>
    /// The preflight is run again, and the caller's index must equal the target it chooses, so a
    /// stale or different index is refused.
    /// </summary>
    public async Task<OperationResult> StartInPlaceRepairAsync(
        string sourcePath,
        int imageIndex,
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Rights are checked before EnsureWindows and before any work, so a non-admin caller gets
        // a Fail result instead of an exception.
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail("In-Place-Reparatur benötigt Administratorrechte.");
        }

        EnsureWindows();

        // The whole preflight runs again, including the DISM image reads and the setup scan. Its
        // exceptions reach the caller directly, because this call is outside the try block below.
        var preflight = await AnalyzeInPlaceSourceAsync(
            sourcePath,
            progress,
            cancellationToken);

        // Both conditions are required. A matching index without automatic clearance fails, and so
        // does a cleared preflight whose chosen target is a different index than the one the
        // caller passed.
        if (preflight.ImageIndex != imageIndex || !preflight.CanStartAutomaticRepair)
        {
            return OperationResult.Fail(
                "Windows Setup hat den automatischen In-Place-Weg mit Erhalt von Apps und Daten nicht freigegeben.",
                preflight.Summary);
        }

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Vor der In-Place-Reparatur wird der aktuelle Windows-Zustand gesichert..."));

        // The snapshot runs a full DiagnoseAsync first. If it fails, the method returns before any
        // driver export or transaction exists.
        var snapshot = await CreatePreRepairSnapshotAsync("Windows-InPlace-Repair", cancellationToken);

        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "In-Place-Reparatur abgebrochen: Snapshot konnte nicht erstellt werden.",
                snapshot.Error);
        }

        progress?.Report(new WindowsRepairProgress(
            "Treiber sichern",
            null,
            "Drittanbieter-Treiber werden vor der In-Place-Reparatur exportiert..."));

        // If the export fails after its folder was created, the folder stays on disk. This method
        // only checks Created and returns without opening a transaction.
        var driverBackup = await ExportDriverBackupAsync("InPlace-Repair", cancellationToken);

        if (!driverBackup.Created)
        {
            return OperationResult.Fail(
                "In-Place-Reparatur abgebrochen: Treibersicherung fehlgeschlagen.",
                driverBackup.Error);
        }

        // The transaction takes the caller's token. Every later Fail or MarkPendingReboot call
        // passes CancellationToken.None, so the record can still be closed after a cancel.
        var transaction = await _transactions.CreateAsync(
            "Windows – In-Place-/Hardcore-Reparatur",
            cancellationToken);

        // Both Path values are non-null here, because the snapshot and export helpers return a
        // path whenever Created is true. The step stores where the snapshot, drivers, source and
        // compat log can be found.
        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "Windows-Setup-InPlace",
                Description = "Windows Setup als In-Place-Reparatur/Upgrade unter Erhalt von Apps und Daten vorbereiten.",
                Risk = RiskLevel.Red,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["DriverBackup"] = driverBackup.Path!,
                    ["SourcePath"] = Path.GetFullPath(sourcePath),
                    ["SourceIndex"] = imageIndex.ToString(CultureInfo.InvariantCulture),
                    ["Target"] = preflight.TargetRelease + " / " + preflight.ImageName,
                    ["SupportStatus"] = preflight.SupportText,
                    ["CompatibilityLog"] = preflight.CompatibilityLogPath
                }
            },
            cancellationToken);

        // Both variables are declared outside the try block, so the finally block can see whether
        // a mount was made and whether it must stay.
        LocalRepairSourceResolution? resolution = null;
        var preserveSourceMount = false;

        try
        {
            // This is the third resolve of the same ISO in one call, after the two inside the
            // preflight. Each resolve dismounts only a mount it made itself.
            resolution = await ResolveRepairSourceAsync(
                Path.GetFullPath(sourcePath),
                cancellationToken);

            var setupPath = GetSetupPath(resolution);
            var logPath = Path.Combine(
                _backupFolder,
                $"Setup-InPlace-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");

            progress?.Report(new WindowsRepairProgress(
                "In-Place-Reparatur vorbereiten",
                null,
                "Windows Setup wird gestartet. /NoReboot verhindert den ersten automatischen Neustart..."));

            // CancellationToken.None is passed, so once setup has started, a cancel from the
            // caller can no longer kill it partway through.
            var result = await RunProcessAsync(
                setupPath,
                [
                    "/auto", "upgrade",
                    "/eula", "accept",
                    "/dynamicupdate", "disable",
                    "/noreboot",
                    "/imageindex", imageIndex.ToString(CultureInfo.InvariantCulture),
                    "/copylogs", logPath
                ],
                "Windows Setup",
                progress,
                CancellationToken.None);

            // Any nonzero code counts as failure here, including codes the preflight accepted. The
            // details carry the hex code, the log path and the last 20 non-empty output lines.
            if (result.ExitCode != 0)
            {
                await _transactions.FailAsync(
                    transaction.Id,
                    $"Windows Setup wurde mit Exitcode {result.ExitCode} beendet.",
                    CancellationToken.None);

                return OperationResult.Fail(
                    $"Windows Setup konnte die In-Place-Reparatur nicht vorbereiten ({DescribeSetupCompatibilityExitCode(result.ExitCode)}).",
                    $"Exitcode: 0x{unchecked((uint)result.ExitCode):X8}\nSetup-Log: {logPath}\n\n{Tail(result, 20)}",
                    true);
            }

            // After a successful setup the ISO stays mounted, because the setup started here still
            // reads from it until the reboot.
            preserveSourceMount = resolution.MountedByMiWinMa;

            // Success is recorded as pending a reboot rather than completed, because setup has
            // only been prepared at this point.
            await _transactions.MarkPendingRebootAsync(
                transaction.Id,
                "Windows In-Place-Reparatur wurde bis zum ersten Neustart vorbereitet.",
                CancellationToken.None);

            progress?.Report(new WindowsRepairProgress(
                "In-Place vorbereitet",
                100,
                "Windows Setup ist vorbereitet. MiWinMa startet nicht automatisch neu."));

            return OperationResult.Restart(
                "Windows In-Place-/Hardcore-Reparatur wurde vorbereitet.",
                $"Ziel: {preflight.TargetRelease} – {preflight.ImageName}\n" +
                $"{preflight.SupportText}\n\n" +
                $"Treiber-Sicherung: {driverBackup.Path}\n" +
                $"Snapshot: {snapshot.Path}\n" +
                $"Setup-Log: {logPath}\n\n" +
                "Windows Setup wurde mit /NoReboot gestartet. Bitte offene Arbeit schließen und anschließend kontrolliert neu starten.",
                true);
        }
        catch (Exception exception)
        {
            // Every exception ends up here, cancellation included. Unlike the DISM repairs, this
            // method returns a Fail result instead of rethrowing.
            _logger.Error("In-Place-Reparatur fehlgeschlagen.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            return OperationResult.Fail(
                "In-Place-Reparatur fehlgeschlagen.",
                exception.Message,
                true);
        }
        finally
        {
            // The ISO is dismounted only if this method mounted it and setup did not succeed. A
            // mount the user had made before stays in place in every case.
            if (!preserveSourceMount && resolution?.MountedByMiWinMa == true)
            {
                await TryDismountIsoAsync(resolution.OriginalPath);
            }
        }
    }

    /// <summary>
    /// This is allowed only when the fresh preflight puts the index in Downgrade mode. Setup is
    /// opened without /auto, so Windows itself offers what can be kept.
    /// </summary>
    public async Task<OperationResult> StartInteractiveDowngradeAsync(
        string sourcePath,
        int imageIndex,
        IProgress<WindowsRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The same order applies as for the in-place path: rights, platform, a fresh preflight,
        // then snapshot and drivers before any transaction is opened.
        if (!_privileges.IsAdministrator)
        {
            return OperationResult.Fail("Windows-Downgrade benötigt Administratorrechte.");
        }

        EnsureWindows();

        var preflight = await AnalyzeInPlaceSourceAsync(sourcePath, progress, cancellationToken);

        // CanStartInteractiveDowngrade already requires Downgrade mode, and the final mode in the
        // report is checked as well. A 26200/26100 pair that setup accepted has become
        // RepairSameVersion and is refused here.
        if (preflight.ImageIndex != imageIndex || !preflight.CanStartInteractiveDowngrade ||
            preflight.Mode != WindowsInPlaceMode.Downgrade)
        {
            return OperationResult.Fail(
                "Diese Quelle wurde nicht als zulässiger interaktiver Downgrade-Kandidat erkannt.",
                preflight.Summary);
        }

        progress?.Report(new WindowsRepairProgress(
            "Vorher-Snapshot",
            null,
            "Vor dem Downgrade wird der aktuelle Windows-Zustand gesichert..."));

        // If the snapshot fails, the method returns with no driver export, no transaction and no
        // setup run.
        var snapshot = await CreatePreRepairSnapshotAsync("Windows-Interactive-Downgrade", cancellationToken);

        if (!snapshot.Created)
        {
            return OperationResult.Fail(
                "Downgrade abgebrochen: Snapshot konnte nicht erstellt werden.",
                snapshot.Error);
        }

        progress?.Report(new WindowsRepairProgress(
            "Treiber sichern",
            null,
            "Drittanbieter-Treiber werden vor dem Downgrade exportiert..."));

        var driverBackup = await ExportDriverBackupAsync("Interactive-Downgrade", cancellationToken);

        if (!driverBackup.Created)
        {
            return OperationResult.Fail(
                "Downgrade abgebrochen: Treibersicherung fehlgeschlagen.",
                driverBackup.Error);
        }

        var transaction = await _transactions.CreateAsync(
            "Windows – interaktiver Downgrade",
            cancellationToken);

        // The step uses the same RollbackData keys as the in-place step, so both kinds of step
        // hold the same fields.
        await _transactions.AddStepAsync(
            transaction.Id,
            new TransactionStep
            {
                Module = "WindowsRepair",
                Action = "Windows-Setup-Downgrade",
                Description = "Ältere Windows-ISO interaktiv öffnen. Windows Setup entscheidet die tatsächlich verfügbaren Beibehaltungsoptionen.",
                Risk = RiskLevel.Red,
                RollbackData = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["PreRepairSnapshot"] = snapshot.Path!,
                    ["DriverBackup"] = driverBackup.Path!,
                    ["SourcePath"] = Path.GetFullPath(sourcePath),
                    ["SourceIndex"] = imageIndex.ToString(CultureInfo.InvariantCulture),
                    ["Target"] = preflight.TargetRelease + " / " + preflight.ImageName,
                    ["SupportStatus"] = preflight.SupportText,
                    ["CompatibilityLog"] = preflight.CompatibilityLogPath
                }
            },
            cancellationToken);

        LocalRepairSourceResolution? resolution = null;
        var preserveSourceMount = false;

        try
        {
            // The ISO is resolved once more after the preflight's own mounts and dismounts, and it
            // is kept open for the setup run below.
            resolution = await ResolveRepairSourceAsync(Path.GetFullPath(sourcePath), cancellationToken);
            var setupPath = GetSetupPath(resolution);
            var logPath = Path.Combine(
                _backupFolder,
                $"Setup-Downgrade-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");

            progress?.Report(new WindowsRepairProgress(
                "Downgrade-Setup",
                null,
                "Windows Setup wird interaktiv geöffnet. Windows selbst zeigt die verfügbaren Beibehaltungsoptionen an..."));

            // Neither /quiet nor /eula accept is passed, so setup runs with its own interface. The
            // await lasts until the user finishes setup or closes it.
            var result = await RunProcessAsync(
                setupPath,
                [
                    // /auto upgrade zählt für Windows Setup zu den Upgradepfaden und ist deshalb hier nicht gesetzt.
                    "/dynamicupdate", "disable",
                    "/noreboot",
                    "/imageindex", imageIndex.ToString(CultureInfo.InvariantCulture),
                    "/copylogs", logPath
                ],
                "Windows Downgrade Setup",
                progress,
                CancellationToken.None);

            if (result.ExitCode != 0)
            {
                await _transactions.FailAsync(
                    transaction.Id,
                    $"Interaktives Windows Setup wurde mit Exitcode {result.ExitCode} beendet oder abgebrochen.",
                    CancellationToken.None);

                // A nonzero exit code here may just be the user closing Setup, so it is reported
                // as a warning rather than an error.
                return OperationResult.Warn(
                    "Windows-Downgrade wurde nicht bis zum Neustart vorbereitet.",
                    $"Windows Setup wurde beendet/abgebrochen. Exitcode: 0x{unchecked((uint)result.ExitCode):X8}\nSetup-Log: {logPath}");
            }

            // The ISO stays mounted after a successful run, for the same reason as on the in-place
            // path.
            preserveSourceMount = resolution.MountedByMiWinMa;

            await _transactions.MarkPendingRebootAsync(
                transaction.Id,
                "Interaktiver Windows-Downgrade wurde bis zum ersten Neustart vorbereitet.",
                CancellationToken.None);

            progress?.Report(new WindowsRepairProgress(
                "Downgrade vorbereitet",
                100,
                "Windows Setup ist vorbereitet. MiWinMa startet nicht automatisch neu."));

            return OperationResult.Restart(
                "Windows-Downgrade wurde von Windows Setup vorbereitet.",
                $"Ziel: {preflight.TargetRelease} – {preflight.ImageName}\n" +
                $"{preflight.SupportText}\n\n" +
                $"Treiber-Sicherung: {driverBackup.Path}\n" +
                $"Snapshot: {snapshot.Path}\n" +
                $"Setup-Log: {logPath}\n\n" +
                "Welche Apps/Einstellungen erhalten bleiben, wurde ausschließlich von Windows Setup festgelegt.");
        }
        catch (Exception exception)
        {
            _logger.Error("Interaktiver Windows-Downgrade fehlgeschlagen.", exception, "WindowsRepair");
            await SafeFailAsync(transaction.Id, exception.Message);

            // Any exception, cancellation included, is logged, marks the transaction as failed and
            // is returned as a Fail result rather than rethrown.
            return OperationResult.Fail("Interaktiver Windows-Downgrade fehlgeschlagen.", exception.Message, true);
        }
        finally
        {
            // The ISO is dismounted unless setup succeeded or the mount already existed before
            // this call.
            if (!preserveSourceMount && resolution?.MountedByMiWinMa == true)
            {
                await TryDismountIsoAsync(resolution.OriginalPath);
            }
        }
    }

    /// <summary>
    /// This exports all third-party drivers into a new folder. On a pnputil exit code other than
    /// zero, the folder is still returned, next to the error.
    /// </summary>
    private async Task<(bool Created, string? Path, string? Error)> ExportDriverBackupAsync(
        string action,
        CancellationToken cancellationToken)
    {
        // Every exception, including one from creating the folder, is turned into a false result.
        // The callers treat that as a reason to stop.
        try
        {
            // Alle lokalen Drittanbieter-Treiber sichern.
            var safeAction = Regex.Replace(action, @"[^A-Za-z0-9_-]+", "-", RegexOptions.CultureInvariant).Trim('-');
            // For example, "OS Rollback!" becomes "OS-Rollback-" and then "OS-Rollback" after the
            // trim. An action made only of other characters, such as "ä", trims to empty and falls
            // back to this fixed name.
            if (string.IsNullOrWhiteSpace(safeAction)) safeAction = "WindowsRepair";
            var folder = Path.Combine(
                _backupFolder,
                $"Drivers-{safeAction}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
            // The folder exists before pnputil runs, because the export writes into it.
            Directory.CreateDirectory(folder);

            // No progress reporter is passed, so pnputil's lines are not shown in the UI. The
            // caller's token can still cancel and kill the export.
            var result = await RunProcessAsync(
                "pnputil.exe",
                ["/export-driver", "*", folder],
                "Treiber sichern",
                null,
                cancellationToken);

            // The log file sits inside the export folder itself, next to the exported drivers.
            var logPath = Path.Combine(folder, "pnputil-export.txt");
            // The pnputil output is written to the folder before the exit code is checked, so a
            // failure leaves its details behind.
            await File.WriteAllTextAsync(logPath, CleanOutput(result), Encoding.UTF8, cancellationToken);

            // On a nonzero code, the folder path is still returned next to the error, but Created
            // is false, so every caller aborts.
            if (result.ExitCode != 0)
            {
                return (false, folder, $"PnPUtil /export-driver meldete Exitcode {result.ExitCode}. Details: {logPath}");
            }

            return (true, folder, null);
        }
        catch (Exception exception)
        {
            _logger.Error("Treibersicherung vor Windows-Reparatur fehlgeschlagen.", exception, "WindowsRepair");
            // Path is null here even when the folder had already been created before the
            // exception.
            return (false, null, exception.Message);
        }
    }

    /// <summary>
    /// setup.exe is expected in the root of the volume that holds the install image. This works
    /// only when the original source is an ISO.
    /// </summary>
    private static string GetSetupPath(LocalRepairSourceResolution resolution)
    {
        // The original path is checked, not the image path. A WIM or ESD resolution therefore
        // throws here, even though it points at a valid image.
        if (!Path.GetExtension(resolution.OriginalPath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Windows Setup benötigt eine vollständige ISO-Datei.");
        }

        // For an image at E:\sources\install.wim this gives E:\, which is where setup.exe is
        // looked for.
        var root = Path.GetPathRoot(resolution.ImagePath);

        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("Das Stammverzeichnis der eingebundenen ISO konnte nicht bestimmt werden.");
        }

        var setup = Path.Combine(root, "setup.exe");

        if (!File.Exists(setup))
        {
            throw new InvalidOperationException("Die ISO enthält keine setup.exe im Stammverzeichnis und kann daher nicht für eine In-Place-Reparatur verwendet werden.");
        }

        return setup;
    }

    private static string? ReadSetupBuild(string setupPath)
    {
        try
        {
            // GetVersionInfo throws for a missing file, and the catch below turns that into null.
            var version = FileVersionInfo.GetVersionInfo(setupPath);

            // The build part of the file version is preferred. The version strings are parsed only
            // when it is 0.
            if (version.FileBuildPart > 0)
            {
                // For example, a file version of 10.0.26100.1 gives "26100" without any string
                // parsing.
                return version.FileBuildPart.ToString(CultureInfo.InvariantCulture);
            }

            // The file version string comes first, then the product version. Both must have at
            // least three dotted numbers for ParseBuild to find a build.
            var text = version.FileVersion ?? version.ProductVersion;
            return string.IsNullOrWhiteSpace(text) ? null : ParseBuild(text);
        }
        catch
        {
            // Any failure gives null, so the caller falls back to the image version or to an
            // Unknown mode.
            return null;
        }
    }

    private static string? ReadMediaLanguage(string? root)
    {
        // A null root comes from GetPathRoot when the image path has no root, and it means there
        // is no language hint.
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        try
        {
            // lang.ini is read from the sources folder on the same volume as the install image.
            var langIni = Path.Combine(root, "sources", "lang.ini");

            if (!File.Exists(langIni))
            {
                return null;
            }

            // Only entries in the [Available UI Languages] section count, and the first valid code
            // in it is returned.
            var inAvailableList = false;

            foreach (var rawLine in File.ReadLines(langIni))
            {
                var line = rawLine.Trim();

                // Every section header resets the flag, so entries that follow a later section no
                // longer count.
                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    inAvailableList = line.Equals("[Available UI Languages]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                // Comment lines starting with a semicolon and empty lines inside the section are
                // skipped.
                if (!inAvailableList || line.StartsWith(";", StringComparison.Ordinal) || line.Length == 0)
                {
                    continue;
                }

                // A code must be lowercase-dash-uppercase and be followed by an equals sign. For
                // example, a line that begins "de-DE =" gives "de-DE", while "de-de =" is passed
                // over.
                var match = Regex.Match(
                    line,
                    @"^([a-z]{2}-[A-Z]{2})\s*=",
                    RegexOptions.CultureInvariant);

                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
        }
        catch
        {
            // OPTIONAL – Setup entscheidet später selbst über die Sprache.
        }

        // Null is returned when the file, the section or a valid code is missing, and also when
        // reading the file fails.
        return null;
    }

    /// <summary>
    /// This compares builds as integers. If either one is not numeric, the result is Unknown, which
    /// never allows the automatic path.
    /// </summary>
    private static WindowsInPlaceMode DetermineInPlaceMode(string currentBuild, string? targetBuild)
    {
        // int.TryParse fails on a null target, so a source without any known build gives Unknown
        // here.
        if (!int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current) ||
            !int.TryParse(targetBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var target))
        {
            return WindowsInPlaceMode.Unknown;
        }

        if (target == current)
        {
            return WindowsInPlaceMode.RepairSameVersion;
        }

        // For example, current 22631 with target 26100 gives Upgrade, and target 19045 with
        // current 22631 gives Downgrade.
        return target > current
            ? WindowsInPlaceMode.Upgrade
            : WindowsInPlaceMode.Downgrade;
    }


    /// <summary>
    /// For example, current 26200 with target 28000 gives true, current 28000 with target 28000
    /// gives false, and an unparsable build on either side gives false.
    /// </summary>
    private static bool IsBlockedExistingDeviceUpgrade(string currentBuild, string? targetBuild)
    {
        return int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current) &&
               int.TryParse(targetBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var target) &&
               target == 28000 && current != 28000;
    }

    private static string DescribeSetupCompatibilityExitCode(int exitCode)
    {
        // The cast keeps the bit pattern, so a negative int from setup maps to the same 0xC19002xx
        // value as in the table.
        var code = unchecked((uint)exitCode);

        // Only the codes listed here get specific text. Any other code is shown in hex form
        // pointing to the logs.
        return code switch
        {
            0 => "Windows Setup meldet keinen Blocker.",
            0xC1900210 => "Kompatibilitätsscan erfolgreich: keine Bedenken gefunden (0xC1900210).",
            0xC1900208 => "Windows Setup hat ein behebbares App-/Kompatibilitätsproblem gefunden (0xC1900208).",
            0xC1900204 => "Der angeforderte Migrationsweg ist nicht verfügbar (0xC1900204). Apps + Daten können auf diesem Weg nicht automatisch beibehalten werden.",
            0xC1900200 => "Der PC erfüllt eine Anforderung der Zielversion nicht (0xC1900200).",
            0xC190020E => "Für Windows Setup ist nicht genügend freier Speicher vorhanden (0xC190020E).",
            0xC1900215 => "Windows Setup findet kein passendes Installationsabbild (0xC1900215).",
            _ => $"Windows Setup meldet Exitcode 0x{code:X8}. Details stehen in den Setup-Kompatibilitätslogs."
        };
    }

    /// <summary>
    /// Lookarounds stop a match inside a longer number. For example, "Win11_24h2_x64.iso" gives
    /// "24H2", while "124H2" gives nothing. The match is returned upper-cased.
    /// </summary>
    private static string? DetectReleaseHint(string sourcePath, string? imageName, string? description)
    {
        // The first value with a match wins, and null or blank values are skipped.
        foreach (var value in new[] { Path.GetFileName(sourcePath), imageName, description })
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var match = Regex.Match(
                value,
                @"(?<!\d)(2\dH[12])(?!\d)",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            if (match.Success)
            {
                return match.Groups[1].Value.ToUpperInvariant();
            }
        }

        return null;
    }

    /// <summary>
    /// 22H2 maps to null, because the same name stands for two different builds, 19045 and 22621.
    /// </summary>
    private static string? CanonicalBuildForRelease(string? release) => release?.ToUpperInvariant() switch
    {
        "22H2" => null,
        "23H2" => "22631",
        "24H2" => "26100",
        "25H2" => "26200",
        "26H1" => "28000",
        _ => null
    };

    /// <summary>
    /// Two builds, 19045 and 22621, map to "22H2". GetWindowsSupportInfo therefore checks build
    /// 19045 before it looks at the release name.
    /// </summary>
    private static string? GetReleaseFromBuild(string? build)
    {
        if (!int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        return value switch
        {
            22000 => "21H2",
            22621 => "22H2",
            22631 => "23H2",
            26100 => "24H2",
            26200 => "25H2",
            28000 => "26H1",
            19045 => "22H2",
            _ => null
        };
    }

    /// <summary>
    /// This uses the fixed lifecycle dates below against today's date. Within 90 days of the end
    /// date the result is orange. LTSC and IoT editions are not rated.
    /// </summary>
    private static SupportInfo GetWindowsSupportInfo(string? release, string editionId, string? build = null)
    {
        // A null or blank release, for example from a rollback with no known previous version,
        // gives Unknown with no end date.
        if (string.IsNullOrWhiteSpace(release))
        {
            return new(
                WindowsSupportState.Unknown,
                null,
                "Supportstatus der Zielversion konnte nicht eindeutig bestimmt werden.");
        }

        // For example, "EnterpriseN" lowers to "enterprisen" and counts as business below.
        // "ProfessionalEducation" contains "professional" and does not. An empty EditionID gives
        // no business flag.
        var edition = editionId.ToLowerInvariant();
        // "enterprises" is checked before the general "enterprise" test, so these editions return
        // Unknown rather than a business date.
        if (edition.Contains("enterprises") || edition.Contains("ltsc") || edition.Contains("iot"))
        {
            return new(
                WindowsSupportState.Unknown,
                null,
                release + ": LTSC/IoT-Supportstatus wird von MiWinMa in dieser Version nicht pauschal bewertet.");
        }
        // Enterprise and Education get the longer business date, except professional-education
        // names.
        var business = edition.Contains("enterprise")
            || edition == "education"
            || (edition.Contains("education") && !edition.Contains("professional"));

        // Build 19045 is rated by its build before the release table, because the release name
        // 22H2 alone would pick the Windows 11 dates.
        if (build == "19045")
        {
            // This branch ignores both the release name and the business flag, and it can only
            // give red or orange, never green.
            var pro22H2End = new DateTime(2025, 10, 14);

            return DateTime.Today > pro22H2End
                ? new(
                    WindowsSupportState.OutOfSupport,
                    pro22H2End,
                    $"ROT – Windows 10 22H2 liegt außerhalb des regulären Microsoft-Supports (Supportende: {pro22H2End:dd.MM.yyyy}; ESU wird hier nicht als regulärer Support gewertet).")
                : new(
                    WindowsSupportState.NearEndOfSupport,
                    pro22H2End,
                    $"ORANGE – Windows 10 22H2 wird regulär nur bis {pro22H2End:dd.MM.yyyy} unterstützt.");
        }

        // Microsoft-Lifecycle-Daten für reguläre Unterstützung.
        var end = release switch
        {
            "21H2" when business => new DateTime(2024, 10, 08),
            "21H2" => new DateTime(2023, 10, 10),
            "22H2" when business => new DateTime(2025, 10, 14),
            "22H2" => new DateTime(2024, 10, 08),
            "23H2" when business => new DateTime(2026, 11, 10),
            "23H2" => new DateTime(2025, 11, 11),
            "24H2" when business => new DateTime(2027, 10, 12),
            "24H2" => new DateTime(2026, 10, 13),
            "25H2" when business => new DateTime(2028, 10, 10),
            "25H2" => new DateTime(2027, 10, 12),
            "26H1" when business => new DateTime(2029, 03, 13),
            "26H1" => new DateTime(2028, 03, 14),
            _ => (DateTime?)null
        };

        // A release missing from the table lands here. That includes the fixed "Unbekannte
        // Version" text from the preflight and names such as "21H1".
        if (end is null)
        {
            return new(
                WindowsSupportState.Unknown,
                null,
                "Supportstatus von Windows " + release + " ist in der lokalen MiWinMa-Tabelle nicht hinterlegt.");
        }

        // The date comparison below uses the local date. On the end date itself, today is not
        // greater than the end, so the result is still orange, not red.
        var today = DateTime.Today;

        if (today > end.Value)
        {
            return new(
                WindowsSupportState.OutOfSupport,
                end.Value,
                $"ROT – Windows {release} liegt außerhalb des regulären Microsoft-Supports (Supportende: {end:dd.MM.yyyy}).");
        }

        // Only whole days count. For example, the day before the end date gives 1 and stays
        // orange.
        var days = (end.Value - today).Days;

        // For example, 90 days before the end date gives orange, and 91 days gives green.
        return days <= 90
            ? new(
                WindowsSupportState.NearEndOfSupport,
                end.Value,
                $"ORANGE – Windows {release} wird nur noch bis {end:dd.MM.yyyy} regulär unterstützt ({days} Tag(e) verbleibend).")
            : new(
                WindowsSupportState.Supported,
                end.Value,
                $"GRÜN – Windows {release} wird regulär bis {end:dd.MM.yyyy} unterstützt.");
    }


    /// <summary>
    /// An exact match on EditionID wins. Otherwise the image name is matched against known edition
    /// keywords, and the exclusions keep sibling editions apart.
    /// </summary>
    private static bool EditionMatches(string currentEdition, string? sourceEdition, string sourceName)
    {
        // An exact EditionID match wins over the name rules. For example, current "Professional"
        // with image edition "Professional" matches whatever the image name says.
        if (!string.IsNullOrWhiteSpace(sourceEdition) &&
            sourceEdition.Equals(currentEdition, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The name rules rely on leading spaces. For example, "Windows 11 Pro" matches
        // Professional, while "Windows 11 Pro N" and "Windows 11 Pro Education" do not.
        var name = sourceName.ToLowerInvariant();

        // The default branch matches any edition ID that appears inside the image name. An empty
        // current edition always matches there, because every string contains the empty string.
        return currentEdition.ToLowerInvariant() switch
        {
            "professional" => name.Contains(" pro") && !name.Contains(" pro n") && !name.Contains("education") && !name.Contains("workstation"),
            "professionaln" => name.Contains(" pro n"),
            "core" => name.Contains(" home") && !name.Contains("single language"),
            "coresinglelanguage" => name.Contains("single language"),
            "enterprise" => name.Contains("enterprise"),
            "education" => name.Contains("education") && !name.Contains("pro education"),
            "professionaleducation" => name.Contains("pro education"),
            "professionalworkstation" => name.Contains("workstation"),
            _ => name.Contains(currentEdition, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Only 26100 and 26200 are treated as one family, in either order. Equal builds are not
    /// covered here.
    /// </summary>
    private static bool BuildsShareServicingFamily(string currentBuild, string? sourceBuild)
    {
        // A missing or non-numeric build on either side gives false, so the family rule never
        // applies to unknown builds.
        if (!int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current) ||
            !int.TryParse(sourceBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var source))
        {
            return false;
        }

        // Windows 11 24H2/25H2: 26100/26200 – gemeinsame Servicing-Basis.
        return (current == 26100 && source == 26200) ||
               (current == 26200 && source == 26100);
    }

    /// <summary>
    /// This is used by AnalyzeRepairSourceAsync when no image is compatible. It lists the running
    /// system's identity and up to four images, with their reasons.
    /// </summary>
    private static string BuildNoCompatibleSourceSummary(
        CurrentWindowsIdentity current,
        IReadOnlyList<WindowsRepairSourceImageInfo> images)
    {
        var summary = new StringBuilder();
        summary.Append($"Keine vollständig passende Reparaturquelle für {current.DisplayName} ");
        summary.Append($"({current.Architecture}, Build {current.Build}, {current.Language}) gefunden.");

        // Images whose edition matches are listed first, at most 4 of them.
        var candidates = images
            .OrderByDescending(image => EditionMatches(current.EditionId, image.Edition, image.Name))
            .ThenBy(image => image.Index)
            .Take(4)
            .ToList();

        if (candidates.Count > 0)
        {
            summary.AppendLine();
            summary.Append("Gefundene Kandidaten: ");
            // Each candidate carries its own compatibility text, so the user can see why each
            // listed image was refused.
            summary.Append(string.Join(" | ", candidates.Select(image =>
                $"Index {image.Index} – {image.Name}: {image.CompatibilityText}")));
        }

        // The closing sentence follows on the same line as the candidate list, or directly after
        // the header when there are no candidates.
        summary.Append(" Reparatur mit dieser Quelle bleibt gesperrt.");
        return summary.ToString();
    }

    private static bool ArchitectureMatches(string current, string? source)
    {
        // Both sides are trimmed and lowercased before the alias lookup. For example, "AMD64" and
        // "x64" both become "x64".
        static string Normalize(string value)
        {
            value = value.Trim().ToLowerInvariant();
            return value switch
            {
                "amd64" => "x64",
                "x86_64" => "x64",
                "aarch64" => "arm64",
                _ => value
            };
        }

        // Architecture aliases are normalised on both sides. A null source becomes empty and never
        // matches.
        return Normalize(current) == Normalize(source ?? string.Empty);
    }

    /// <summary>
    /// This takes the third number of a dotted version. For example, "10.0.26100.1742" gives
    /// "26100".
    /// </summary>
    private static string? ParseBuild(string? version)
    {
        // Leading whitespace is allowed, and anything after the third number is ignored. For
        // example, " 10.0.22631.2428" gives "22631".
        var match = Regex.Match(version ?? string.Empty, @"^\s*\d+\.\d+\.(\d+)", RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static CurrentWindowsIdentity ReadCurrentWindowsIdentity()
    {
        // If the key cannot be opened, every registry value below is null and the defaults take
        // over. The build then comes from Environment.OSVersion.
        using var version = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

        // DisplayVersion can be missing. The display name is then only the product name, with no
        // release appended.
        var release = version?.GetValue("DisplayVersion")?.ToString();
        var build = version?.GetValue("CurrentBuild")?.ToString()
                    ?? version?.GetValue("CurrentBuildNumber")?.ToString()
                    ?? Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);
        var productName = NormalizeWindowsProductName(
            version?.GetValue("ProductName")?.ToString() ?? "Windows",
            build);
        // An empty EditionID leaves exact matching impossible in EditionMatches, so only its
        // default name rule applies.
        var edition = version?.GetValue("EditionID")?.ToString() ?? string.Empty;
        // OSArchitecture is lowercased, so X64 becomes "x64" and Arm64 becomes "arm64", in the
        // form ArchitectureMatches compares.
        var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        // The language used for matching is the installed UI culture, not the current user's
        // culture.
        var language = CultureInfo.InstalledUICulture.Name;

        // For example, a product name of "Windows 11 Pro" with DisplayVersion "24H2" gives
        // "Windows 11 Pro 24H2".
        var displayName = string.IsNullOrWhiteSpace(release)
            ? productName
            : $"{productName} {release}";

        return new CurrentWindowsIdentity(
            displayName,
            edition,
            architecture,
            build,
            language);
    }

    /// <summary>
    /// Builds from 22000 up can still report "Windows 10" as their product name, so the display
    /// text is changed to Windows 11 for them.
    /// </summary>
    private static string NormalizeWindowsProductName(string productName, string build)
    {
        // For example, "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro", while build
        // 19045 or a non-numeric build leaves the name unchanged.
        if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) &&
            number >= 22000 &&
            productName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            return productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        }

        return productName;
    }
}
