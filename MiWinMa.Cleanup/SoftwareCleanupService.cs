/*
 * Finds and deletes files in a fixed set of temp and cache areas, plus one area per browser cache
 * found. The public methods differ only in the filter they pass: all areas, only green ones, or
 * the ids the caller picked. Analysis scans the matching areas on a worker thread and reports size
 * and file count per area. Cleaning scans again, writes a snapshot of every candidate file to the
 * backup folder, and only then deletes; locked or denied files are counted as skipped. Each call
 * builds the area list anew.
 */
using System.Diagnostics;
using MiWinMa.Core.Browsers;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;

namespace MiWinMa.Cleanup;

/// <summary>
/// AnalyzeAsync and CleanAsync serve the cleanup page, the quick variants the start page's quick
/// clean.
/// </summary>
public interface ICleanupService
{
    Task<SoftwareCleanupAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default);
    Task<SoftwareCleanupAnalysisResult> AnalyzeQuickAsync(CancellationToken cancellationToken = default);
    Task<SoftwareCleanupExecutionResult> CleanAsync(IReadOnlyCollection<string> targetIds, CancellationToken cancellationToken = default);
    Task<SoftwareCleanupExecutionResult> CleanQuickAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// A defined temp or cache area: the files under its folders matching Pattern are deleted, the
/// folders themselves stay. Green areas are selected by default.
/// </summary>
internal sealed record CleanupArea(
    string Id,
    string Name,
    string Category,
    string Description,
    RiskLevel Risk,
    bool RequiresAdministrator,
    IReadOnlyList<string> Folders,
    string Pattern = "*");

public sealed class SoftwareCleanupService : ICleanupService
{
    // Hidden and system files count too; junctions and symbolic links are never followed.
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private readonly AppPaths _paths;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Called on every analysis and cleanup, so folders and browser caches are looked up again each
    /// time rather than once at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<CleanupArea>> _areas;

    public SoftwareCleanupService(AppPaths paths, IAppLogger logger)
        : this(paths, logger, DefinedAreas)
    {
    }

    /// <summary>
    /// Takes the area list as a function, so a set of areas other than DefinedAreas can be used.
    /// </summary>
    internal SoftwareCleanupService(AppPaths paths, IAppLogger logger, Func<IReadOnlyList<CleanupArea>> areas)
    {
        _paths = paths;
        _logger = logger;
        _areas = areas;
    }

    public Task<SoftwareCleanupAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default)
        => AnalyzeAsync(static _ => true, cancellationToken);

    public Task<SoftwareCleanupAnalysisResult> AnalyzeQuickAsync(CancellationToken cancellationToken = default)
        => AnalyzeAsync(IsQuick, cancellationToken);

    /// <summary>
    /// Ids that match no area are ignored; an empty collection picks nothing and ends in the
    /// skipped result.
    /// </summary>
    public Task<SoftwareCleanupExecutionResult> CleanAsync(IReadOnlyCollection<string> targetIds, CancellationToken cancellationToken = default)
        => CleanAsync(area => targetIds.Contains(area.Id), cancellationToken);

    public Task<SoftwareCleanupExecutionResult> CleanQuickAsync(CancellationToken cancellationToken = default)
        => CleanAsync(IsQuick, cancellationToken);

    /// <summary>
    /// The start page's quick clean takes only green areas; every area here is a temp or cache
    /// area, so recycle bin, registry, leftovers and hardware are never part of it.
    /// </summary>
    private static bool IsQuick(CleanupArea area) => area.Risk == RiskLevel.Green;

    private Task<SoftwareCleanupAnalysisResult> AnalyzeAsync(Func<CleanupArea, bool> pick, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            // Any error except cancellation is logged and becomes a failed result with no targets;
            // cancellation reaches the caller as a cancelled task.
            try
            {
                // An area is only listed when it passes the filter and at least one of its folders
                // exists; missing folders are skipped again inside Scan.
                var targets = _areas()
                    .Where(area => pick(area) && area.Folders.Any(Directory.Exists))
                    .Select(area =>
                    {
                        var files = Scan(area, cancellationToken);
                        // DefaultSelected is true exactly for green areas; the size is the sum of
                        // the file lengths at scan time.
                        return new SoftwareCleanupTarget(
                            area.Id, area.Name, area.Category, area.Description, area.Risk, area.RequiresAdministrator,
                            area.Risk == RiskLevel.Green, files.Sum(static x => x.Length), files.Count);
                    })
                    .ToArray();
                return new SoftwareCleanupAnalysisResult(true, targets, stopwatch.Elapsed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Error("Software-Cache-Analyse fehlgeschlagen.", ex, "SoftwareCleanup");
                return new SoftwareCleanupAnalysisResult(false, [], stopwatch.Elapsed, ex.Message);
            }
        }, cancellationToken);

    /// <summary>
    /// Runs in three steps, rescan, snapshot and delete, and each step only starts when the
    /// previous one produced something; cancellation is checked before each area scan and each
    /// file.
    /// </summary>
    private async Task<SoftwareCleanupExecutionResult> CleanAsync(Func<CleanupArea, bool> pick, CancellationToken cancellationToken)
    {
        // The areas are scanned again right before deleting; only the files found now are
        // candidates, whatever the earlier analysis showed.
        var candidates = await Task.Run(
            () => _areas()
                .Where(pick)
                .Select(area => (Area: area, Files: Scan(area, cancellationToken)))
                .Where(static x => x.Files.Count > 0)
                .ToArray(),
            cancellationToken);

        // Nothing to delete: reported as skipped with zero counts, and no snapshot is written.
        if (candidates.Length == 0)
        {
            return new SoftwareCleanupExecutionResult(
                new OperationResult(OperationState.Skipped, "Die ausgewählten Bereiche enthalten keine Dateien mehr."), 0, 0, 0);
        }

        string manifestPath;

        // Nothing is deleted unless the manifest of the deletion candidates was written.
        try
        {
            // The snapshot lists, per area, its id, name and each file's full path and length
            // under Backups\Cleanup; the returned path goes into the log and the result.
            manifestPath = await JsonSnapshot.WriteAsync(
                Path.Combine(_paths.Backups, "Cleanup"),
                "software-cleanup",
                candidates.Select(static x => new
                {
                    x.Area.Id,
                    x.Area.Name,
                    Files = x.Files.Select(static f => new { f.FullName, f.Length })
                }),
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error("Manifest vor der Software-Bereinigung konnte nicht geschrieben werden.", ex, "SoftwareCleanup");
            // When the snapshot fails, no file is touched and every candidate counts as skipped,
            // e.g. two areas with 10 and 5 files report 15.
            return new SoftwareCleanupExecutionResult(
                OperationResult.Fail("Software-Bereinigung wurde abgebrochen, weil das Manifest nicht geschrieben werden konnte.", ex.Message),
                0, 0, candidates.Sum(static x => x.Files.Count));
        }

        // Deletion runs on a worker thread and returns freed bytes, deleted and skipped counts in
        // that order.
        var (freed, deleted, skipped) = await Task.Run(() => Delete(candidates, cancellationToken), cancellationToken);
        var message = $"Software-Bereinigung abgeschlossen: {deleted} Datei(en) entfernt, {skipped} gesperrt oder geschützt übersprungen.";
        _logger.Info(message + " Manifest: " + manifestPath, "SoftwareCleanup");

        return new SoftwareCleanupExecutionResult(
            OperationResult.Ok(message, "Manifest: " + manifestPath), freed, deleted, skipped, manifestPath);
    }

    /// <summary>
    /// Files are collected into a list, so the same set is counted, written to the snapshot and
    /// then deleted.
    /// </summary>
    private static List<FileInfo> Scan(CleanupArea area, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Walk recurses, skips inaccessible folders and does not enter reparse points, so the
        // pattern applies to files at any depth below each folder.
        return area.Folders
            .Where(Directory.Exists)
            .SelectMany(folder => new DirectoryInfo(folder).EnumerateFiles(area.Pattern, Walk))
            .ToList();
    }

    private static (long Freed, int Deleted, int Skipped) Delete(
        IEnumerable<(CleanupArea Area, List<FileInfo> Files)> candidates,
        CancellationToken cancellationToken)
    {
        long freed = 0;
        int deleted = 0, skipped = 0;

        foreach (var (area, files) in candidates)
        {
            foreach (var file in files)
            {
                // Checked per file, so a cancelled run stops between files and the totals so far
                // are not returned.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // The length is read before deleting, and freed and deleted only grow once
                    // Delete returned, so a skipped file adds nothing to either.
                    var length = file.Length;
                    file.Delete();
                    freed += length;
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Files in use or without rights stay; no process is ended for them.
                    skipped++;
                }
            }

            // Areas with a narrower pattern keep every subfolder, since those folders can hold
            // files outside the pattern.
            if (area.Pattern != "*")
            {
                continue;
            }

            // Emptied subfolders go too, deepest first; the area's own folders and any folder
            // still holding a skipped file stay.
            foreach (var folder in area.Folders.Where(Directory.Exists)
                         .SelectMany(x => Directory.EnumerateDirectories(x, "*", Walk))
                         .OrderByDescending(static x => x.Length)
                         .ToArray())
            {
                try
                {
                    // Without recursion a non-empty folder throws IOException, which is swallowed;
                    // that keeps folders with skipped files. Ordering by length tries Temp\a\b
                    // before Temp\a, so a chain of empty folders goes in one pass.
                    Directory.Delete(folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        return (freed, deleted, skipped);
    }

    private static IReadOnlyList<CleanupArea> DefinedAreas()
    {
        // Joins a special folder with a relative path, e.g. Windows plus Temp gives the Temp
        // folder inside the Windows directory.
        static string In(Environment.SpecialFolder root, string path) => Path.Combine(Environment.GetFolderPath(root), path);
        const Environment.SpecialFolder Local = Environment.SpecialFolder.LocalApplicationData;
        const Environment.SpecialFolder Windows = Environment.SpecialFolder.Windows;
        const Environment.SpecialFolder Common = Environment.SpecialFolder.CommonApplicationData;

        // Seven fixed areas, then one green area per entry from BrowserLocations.FindCaches with
        // its id prefixed "browser-"; the two Orange areas are neither selected by default nor
        // part of the quick clean.
        return
        [
            new("user-temp", "Temporäre Dateien (Benutzer)", "Temporäre Dateien",
                "Temp-Ordner des angemeldeten Benutzers.", RiskLevel.Green, false, [Path.GetTempPath()]),
            new("windows-temp", "Temporäre Dateien (Windows)", "Temporäre Dateien",
                "Temp-Ordner von Windows.", RiskLevel.Green, true, [In(Windows, "Temp")]),
            new("thumbnail-cache", "Miniaturansichten-Cache", "Windows-Cache",
                "Vorschaubilder des Explorers; Windows erstellt sie bei Bedarf neu.", RiskLevel.Green, false,
                [In(Local, @"Microsoft\Windows\Explorer")], "thumbcache_*.db"),
            new("wer-reports", "Windows-Fehlerberichte", "Windows-Cache",
                "Archivierte und wartende Fehlerberichte (WER).", RiskLevel.Green, true,
                [In(Common, @"Microsoft\Windows\WER\ReportArchive"), In(Common, @"Microsoft\Windows\WER\ReportQueue"),
                 In(Local, @"Microsoft\Windows\WER\ReportArchive"), In(Local, @"Microsoft\Windows\WER\ReportQueue")]),
            new("delivery-optimization", "Übermittlungsoptimierung", "Windows-Cache",
                "Zwischengespeicherte Update-Dateien der Übermittlungsoptimierung.", RiskLevel.Green, true,
                [In(Windows, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache")]),
            new("windows-update-download", "Windows Update – Downloads", "Windows-Cache",
                "Heruntergeladene Updatedateien; noch nicht installierte Updates werden erneut heruntergeladen.", RiskLevel.Orange, true,
                [In(Windows, @"SoftwareDistribution\Download")]),
            new("vscode-cacheddata", "VS Code – CachedData", "Software-Cache",
                "Zwischengespeicherte Daten von Visual Studio Code; werden beim nächsten Start neu erzeugt.", RiskLevel.Orange, false,
                [In(Environment.SpecialFolder.ApplicationData, @"Code\CachedData")]),
            .. BrowserLocations.FindCaches().Select(static b => new CleanupArea(
                "browser-" + b.Id, b.Browser + " – Cache", "Browser-Cache",
                "Cache-Ordner aller Profile; Anmeldungen, Verlauf und Lesezeichen bleiben erhalten.", RiskLevel.Green, false, b.Folders))
        ];
    }
}
