using System.ComponentModel;
using System.Text;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Processes;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Software;

/// <summary>
/// One row of a winget table (list, upgrade, search). Available holds the "Available" column, or
/// the "Match" column of a search. A value winget cut short to fit its table ends with '…'.
/// </summary>
internal sealed record WingetRow(string Name, string Id, string Version, string Available, string Source);

/// <summary>
/// The Programs page's jobs through winget. winget's tables are read by the header's column
/// positions and order (Name, Id, Version, then Available or Match, and Source when shown), so
/// localised headers such as "Verfügbar" or "Quelle" read the same.
/// </summary>
public sealed class SoftwareCatalogService : ISoftwareCatalogService
{
    private const string Winget = "winget.exe";
    private const string WingetMissing = "WinGet ist nicht installiert oder nicht erreichbar. Bitte den App-Installer aus dem Microsoft Store installieren oder aktualisieren.";
    private static readonly string[] SourceFlags = ["--accept-source-agreements", "--disable-interactivity"];
    private static readonly string[] PackageFlags = [.. SourceFlags, "--accept-package-agreements"];

    private static readonly Dictionary<uint, string> Errors = new()
    {
        [0x8A150008] = "Das Installationsprogramm konnte nicht heruntergeladen werden.",
        [0x8A150010] = "Für dieses System gibt es kein passendes Installationsprogramm.",
        [0x8A150011] = "Die Prüfsumme des Installationsprogramms stimmt nicht mit dem Manifest überein.",
        [0x8A150014] = "Kein passendes WinGet-Paket gefunden.",
        [0x8A150016] = "Mehrere Pakete passen zu dieser ID.",
        [0x8A150019] = "Der Vorgang benötigt Administratorrechte.",
        [0x8A15003A] = "Der Vorgang ist durch eine Gruppenrichtlinie blockiert.",
        [0x8A150041] = "Die Paketvereinbarungen wurden nicht akzeptiert.",
        [0x8A150046] = "Die Vereinbarungen der Quelle wurden nicht akzeptiert.",
        [0x8A150050] = "Die installierte Version ist unbekannt; WinGet aktualisiert das Paket nicht.",
        [0x8A15006C] = "Für dieses Paket ist der Offline-Download nicht erlaubt.",
        [0x8A150101] = "Das Programm läuft noch. Bitte beenden und erneut versuchen.",
        [0x8A150102] = "Es läuft bereits eine andere Installation. Bitte später erneut versuchen.",
        [0x8A150103] = "Eine Datei des Programms ist in Verwendung. Bitte das Programm beenden und erneut versuchen.",
        [0x8A150105] = "Auf dem Datenträger ist nicht genug Speicherplatz frei.",
        [0x8A150107] = "Das Paket benötigt eine Internetverbindung.",
        [0x8A15010A] = "Die Installation ist fehlgeschlagen. Bitte den PC neu starten und erneut versuchen.",
        [0x8A15010E] = "Eine höhere Version dieses Programms ist bereits installiert.",
        [0x8A15010F] = "Die Installation wird durch Richtlinien der Organisation verhindert.",
    };

    private readonly IAppLogger _logger;
    private readonly ITransactionService _transactions;
    private readonly AppPaths _paths;

    public SoftwareCatalogService(IAppLogger logger, ITransactionService transactions, AppPaths paths)
    {
        _logger = logger;
        _transactions = transactions;
        _paths = paths;
    }

    /// <summary>
    /// Every installed package winget matched to a source (`winget list`), one row per Id; those
    /// `winget upgrade` offers an update for (either of its tables) have UpdateAvailable set.
    /// </summary>
    public async Task<SoftwareUpdateScanResult> ScanUpdatesAsync(
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new("Programme prüfen", "WinGet wird gesucht..."));
        var version = await GetVersionAsync(cancellationToken);
        if (version is null)
            return new SoftwareUpdateScanResult(false, string.Empty, [], Error: WingetMissing);

        progress?.Report(new("Programme prüfen", "Installierte Programme werden gelesen..."));
        var list = await RunAsync(["list", .. SourceFlags], null, cancellationToken);
        var listRows = ParseTables(list.StdOut);
        progress?.Report(new("Programme prüfen", "Verfügbare Updates werden ermittelt..."));
        var upgrade = await RunAsync(["upgrade", .. SourceFlags], null, cancellationToken);
        var upgrades = ParseTables(upgrade.StdOut);
        if ((Failure(list, listRows.Count) ?? Failure(upgrade, upgrades.Count)) is { } error)
            return new SoftwareUpdateScanResult(true, version, [], Error: error);

        // Only packages winget matched to a source have a Source; the rest are not its to update.
        var listed = listRows.Where(x => x.Source.Length > 0).ToList();

        var known = listed.Concat(upgrades).ToList();
        var requeried = new Dictionary<string, List<WingetRow>>(StringComparer.OrdinalIgnoreCase);
        listed = await CompleteIdsAsync(listed, known, requeried, cancellationToken);
        upgrades = await CompleteIdsAsync(upgrades, known, requeried, cancellationToken);
        var cut = listed.Concat(upgrades).Where(x => IsCut(x.Id)).Select(x => x.Id).Distinct().Count();
        var updates = MergeScan(listed, upgrades);
        _logger.Info($"WinGet-Prüfung: {updates.Count} zugeordnete Programme, {updates.Count(x => x.UpdateAvailable)} Update(s).", "Software");
        return new SoftwareUpdateScanResult(true, version, updates,
            cut == 0 ? null : $"{cut} Paket(e) mit gekürzter WinGet-ID ließen sich nicht eindeutig zuordnen und fehlen in der Liste.");
    }

    public async Task<OperationResult> RefreshCatalogAsync(
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        const string phase = "WinGet-Quellen aktualisieren";
        progress?.Report(new(phase, "Quellen werden aktualisiert..."));
        return await ActAsync(["source", "update", "--disable-interactivity"], Reporter(progress, phase), "WinGet-Quellen wurden aktualisiert.", cancellationToken);
    }

    /// <summary>
    /// Checks the updates again first; only selected Ids that still have one are upgraded, after
    /// a snapshot of their versions and a transaction, one `winget upgrade` each. Cancellation is
    /// honoured between packages, never inside a running installer.
    /// </summary>
    public async Task<SoftwareBatchExecutionResult> UpgradeAsync(
        IReadOnlyCollection<string> packageIds,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var requested = new HashSet<string>(packageIds.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0)
            return new(OperationResult.Fail("Es wurden keine Programme ausgewählt."), 0, 0, 0, false, []);

        var scan = await ScanUpdatesAsync(progress, cancellationToken);
        if (!scan.Success)
            return new(OperationResult.Fail(scan.Error ?? "Die erneute Update-Prüfung ist fehlgeschlagen."), 0, 0, 0, false, []);
        var selected = scan.Updates.Where(x => x.UpdateAvailable && requested.Contains(x.Id)).ToList();
        var skipped = requested.Count - selected.Count;
        if (selected.Count == 0)
            return new(OperationResult.Warn("Für keines der ausgewählten Programme ist noch ein Update verfügbar."), 0, 0, skipped, false, []);

        string snapshotPath;
        SystemTransaction transaction;
        try
        {
            snapshotPath = await JsonSnapshot.WriteAsync(Path.Combine(_paths.Backups, "Software"), "winget-before-upgrade", selected, cancellationToken);
            transaction = await _transactions.CreateAsync("Programme aktualisieren", cancellationToken);
            await _transactions.AddStepAsync(transaction.Id, new TransactionStep
            {
                Module = "Software.WinGet",
                Action = "UpgradeSelectedPackages",
                Description = $"{selected.Count} Programm(e) mit WinGet aktualisieren",
                Risk = RiskLevel.Orange,
                RollbackData =
                {
                    ["SnapshotFile"] = snapshotPath,
                    ["AutomaticRollbackAvailable"] = "false",
                    ["RecoveryNote"] = "Der Snapshot nennt die vorherigen Versionen. Eine ältere Version lässt sich mit „winget install --id <ID> --version <Version>“ erneut installieren."
                }
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error("Sicherung vor den Programmupdates fehlgeschlagen.", ex, "Software");
            return new(OperationResult.Fail("Sicherung fehlgeschlagen. Es wurde nichts aktualisiert.", ex.Message), 0, 0, skipped, false, []);
        }

        var successful = 0;
        var failed = 0;
        var requiresRestart = false;
        var details = new List<string>();
        for (var index = 0; index < selected.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = selected[index];
            var percent = index * 100d / selected.Count;
            progress?.Report(new("Programme aktualisieren", $"{index + 1} von {selected.Count}: {item.Name} wird aktualisiert...", index, selected.Count, percent));
            OperationResult result;
            try
            {
                result = await ActAsync(["upgrade", .. IdArgs(item.Id, item.Source), .. PackageFlags],
                    Reporter(progress, "Programme aktualisieren", index, selected.Count, percent),
                    $"„{item.Name}“ wurde auf {item.AvailableVersion} aktualisiert.", CancellationToken.None);
            }
            catch (Exception ex)
            {
                result = OperationResult.Fail(ex.Message);
            }

            requiresRestart |= result.State == OperationState.RequiresRestart;
            var label = result.IsSuccess ? "OK" : result.State == OperationState.Skipped ? "ÜBERSPRUNGEN" : "FEHLER";
            if (result.IsSuccess) successful++;
            else if (result.State == OperationState.Skipped) skipped++;
            else failed++;
            details.Add($"{label}: {item.Name} – {result.Message}");
        }

        var summary = $"{successful} aktualisiert, {failed} fehlgeschlagen, {skipped} übersprungen.";
        if (requiresRestart)
            await _transactions.MarkPendingRebootAsync(transaction.Id, summary, CancellationToken.None);
        else if (failed > 0 && successful == 0)
            await _transactions.FailAsync(transaction.Id, summary, CancellationToken.None);
        else
            await _transactions.CompleteAsync(transaction.Id, summary, CancellationToken.None);

        var snapshotText = "Snapshot: " + snapshotPath;
        var overall = failed > 0
            ? successful == 0 ? OperationResult.Fail("Programmupdates fehlgeschlagen: " + summary, snapshotText) : OperationResult.Warn("Programmupdates teilweise abgeschlossen: " + summary, snapshotText)
            : requiresRestart
                ? OperationResult.Restart("Programmupdates abgeschlossen: " + summary + " Windows möchte neu gestartet werden.", snapshotText, rollbackAvailable: false)
                : OperationResult.Ok("Programmupdates abgeschlossen: " + summary, snapshotText);
        return new(overall, successful, failed, skipped, requiresRestart, details);
    }

    /// <summary>
    /// Hits whose Id winget cut short are left out (an install needs the exact Id); the warning
    /// asks for a narrower search, whose table then shows them in full.
    /// </summary>
    public async Task<SoftwareSearchResult> SearchAsync(
        string query,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new("Programme suchen", "WinGet wird gesucht..."));
        var version = await GetVersionAsync(cancellationToken);
        if (version is null)
            return new SoftwareSearchResult(false, string.Empty, [], Error: WingetMissing);

        progress?.Report(new("Programme suchen", $"WinGet sucht nach „{query.Trim()}“..."));
        var run = await RunAsync(["search", "--query", query.Trim(), .. SourceFlags], null, cancellationToken);
        var rows = ParseTables(run.StdOut);
        if (Failure(run, rows.Count) is { } error)
            return new SoftwareSearchResult(true, version, [], Error: error);

        var packages = rows.Where(x => !IsCut(x.Id))
            .Select(x => new SoftwareSearchPackageInfo(x.Name, x.Id, x.Version, x.Source, x.Available))
            .ToList();
        var cut = rows.Count - packages.Count;
        return new SoftwareSearchResult(true, version, packages,
            cut == 0 ? null : $"{cut} Treffer mit gekürzter WinGet-ID ausgeblendet. Bitte die Suche genauer fassen.");
    }

    /// <summary>
    /// Installs the latest version by exact Id; --no-upgrade leaves an installed package as it is.
    /// </summary>
    public async Task<SoftwareSingleExecutionResult> InstallAsync(
        SoftwareSearchPackageInfo package,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new("Programm installieren", $"{package.Name} wird installiert..."));
        var result = await ActAsync(["install", .. IdArgs(package.Id, package.Source), "--no-upgrade", .. PackageFlags],
            Reporter(progress, "Programm installieren"), $"„{package.Name}“ wurde installiert.", cancellationToken);
        return new(result, result.State == OperationState.RequiresRestart, result.Details ?? string.Empty);
    }

    /// <summary>
    /// Downloads the installer into a subfolder named by the package Id.
    /// </summary>
    public async Task<SoftwareOfflineDownloadResult> DownloadOfflineAsync(
        SoftwareSearchPackageInfo package,
        string targetFolder,
        IProgress<SoftwareManagerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!package.SupportsOfflineDownload)
            return new(OperationResult.Fail("Pakete aus dem Microsoft Store können nicht offline geladen werden."), targetFolder);

        var folder = Path.Combine(targetFolder, package.Id);
        progress?.Report(new("Offlinepaket laden", $"{package.Name} wird nach {folder} heruntergeladen..."));
        Directory.CreateDirectory(folder);
        var result = await ActAsync(["download", .. IdArgs(package.Id, package.Source), "--download-directory", folder, .. PackageFlags],
            Reporter(progress, "Offlinepaket laden"), $"Offlinepaket für „{package.Name}“ wurde geladen.", cancellationToken);
        return new(result, folder, result.Details ?? string.Empty);
    }

    /// <summary>
    /// winget's exit code as a German result: installer codes 3010/1641 and winget's reboot codes
    /// are a success that needs a restart; "nothing to do" codes are Skipped.
    /// </summary>
    internal static OperationResult MapExitCode(int exitCode, string successMessage, string? details = null)
    {
        var code = unchecked((uint)exitCode);
        return code switch
        {
            0 => OperationResult.Ok(successMessage, details),
            3010 or 1641 or 0x8A150109 or 0x8A15010B => OperationResult.Restart(successMessage + " Zum Abschluss ist ein Neustart erforderlich.", details, rollbackAvailable: false),
            0x8A15002B => new(OperationState.Skipped, "Kein anwendbares Update gefunden; das Programm ist bereits aktuell.", details),
            0x8A150061 or 0x8A15010D => new(OperationState.Skipped, "Das Programm ist bereits installiert; --no-upgrade verhindert ein Update.", details),
            0x8A150068 => new(OperationState.Skipped, "Ein WinGet-Pin verhindert das Update.", details),
            0x8A15010C or 0x8A150005 => new(OperationState.Cancelled, "Der Vorgang wurde abgebrochen.", details),
            _ => OperationResult.Fail((Errors.TryGetValue(code, out var text) ? text : "WinGet meldete einen Fehler.") + $" (Code 0x{code:X8})", details)
        };
    }

    /// <summary>
    /// Reads every table in winget's output: a header line on a rule of dashes gives the column
    /// starts; rows follow until a line that doesn't fit (a footer such as "2 upgrades available.").
    /// </summary>
    internal static List<WingetRow> ParseTables(string output)
    {
        var lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Where(x => x.Trim().Length > 0).ToArray();
        var rows = new List<WingetRow>();
        int[]? starts = null;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (i + 1 < lines.Length && lines[i + 1].Trim() is { Length: >= 10 } rule && rule.All(c => c == '-'))
            {
                starts = Enumerable.Range(0, line.Length).Where(p => line[p] != ' ' && (p == 0 || line[p - 1] == ' ')).ToArray();
                i++;
                continue;
            }

            if (starts is not { Length: >= 3 } cols)
                continue;
            string Cell(int c) => cols[c] >= line.Length ? string.Empty
                : line[cols[c]..(c + 1 < cols.Length ? Math.Min(cols[c + 1], line.Length) : line.Length)].Trim();
            if (Cell(1).Length == 0 || Cell(2).Length == 0 || line[cols[1] - 1] != ' ' || line[cols[2] - 1] != ' ')
            {
                starts = null;
                continue;
            }

            rows.Add(new(Cell(0), Cell(1), Cell(2), cols.Length >= 5 ? Cell(3) : string.Empty, cols.Length >= 4 ? Cell(cols.Length - 1) : string.Empty));
        }

        return rows;
    }

    /// <summary>
    /// A row whose Id was cut short takes the full Id of the one candidate that agrees with it in
    /// Name, Id and Version (each possibly cut as well); otherwise it stays as it is.
    /// </summary>
    internal static WingetRow CompleteId(WingetRow row, IEnumerable<WingetRow> candidates)
    {
        if (!IsCut(row.Id))
            return row;
        var ids = candidates
            .Where(x => !IsCut(x.Id) && SameText(row.Id, x.Id) && SameText(row.Name, x.Name) && SameText(row.Version, x.Version))
            .Select(x => x.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return ids.Count == 1 ? row with { Id = ids[0] } : row;
    }

    /// <summary>
    /// One entry per Id, cut Ids left out: listed packages as current, upgradable ones with their
    /// available version; updates first.
    /// </summary>
    internal static List<SoftwareUpdateInfo> MergeScan(IEnumerable<WingetRow> listed, IEnumerable<WingetRow> upgrades)
    {
        var byId = new Dictionary<string, SoftwareUpdateInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in listed.Where(x => !IsCut(x.Id)))
            byId.TryAdd(x.Id, new(x.Name, x.Id, x.Version, x.Available, x.Source, UpdateAvailable: false));
        foreach (var x in upgrades.Where(x => !IsCut(x.Id)))
            byId[x.Id] = new(x.Name, x.Id, x.Version, x.Available, x.Source);
        return byId.Values.OrderByDescending(x => x.UpdateAvailable).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static bool IsCut(string value) => value.EndsWith('…');

    private static bool SameText(string a, string b)
    {
        bool aCut = IsCut(a), bCut = IsCut(b);
        a = a.TrimEnd('…');
        b = b.TrimEnd('…');
        return aCut || bCut
            ? (aCut && b.StartsWith(a, StringComparison.OrdinalIgnoreCase)) || (bCut && a.StartsWith(b, StringComparison.OrdinalIgnoreCase))
            : a.Equals(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cut Ids are completed from the other rows, else by listing that Id prefix alone, whose
    /// narrower table shows it in full (one call per prefix and source).
    /// </summary>
    private async Task<List<WingetRow>> CompleteIdsAsync(
        List<WingetRow> rows,
        List<WingetRow> known,
        Dictionary<string, List<WingetRow>> requeried,
        CancellationToken cancellationToken)
    {
        var result = new List<WingetRow>(rows.Count);
        foreach (var row in rows)
        {
            var done = CompleteId(row, known);
            if (IsCut(done.Id))
            {
                var prefix = done.Id.TrimEnd('…');
                var key = done.Source + "|" + prefix;
                if (!requeried.TryGetValue(key, out var found))
                    requeried[key] = found = ParseTables((await RunAsync(["list", "--id", prefix, "--source", done.Source, .. SourceFlags], null, cancellationToken)).StdOut);
                done = CompleteId(done, found);
            }

            result.Add(done);
        }

        return result;
    }

    /// <summary>
    /// A failed listing that produced no table; "nothing found" is an empty result, not an error.
    /// </summary>
    private static string? Failure(ProcessRunResult run, int rows) =>
        rows > 0 || run.ExitCode == 0 || unchecked((uint)run.ExitCode) is 0x8A150014 or 0x8A15002B
            ? null
            : MapExitCode(run.ExitCode, string.Empty).Message;

    /// <summary>
    /// One winget action, its exit code mapped and logged; the last lines of its output are the
    /// details. winget missing is a failure.
    /// </summary>
    private async Task<OperationResult> ActAsync(string[] arguments, Action<string>? onLine, string successMessage, CancellationToken cancellationToken)
    {
        try
        {
            var run = await RunAsync(arguments, onLine, cancellationToken);
            var result = MapExitCode(run.ExitCode, successMessage, Tail(run.Output));
            _logger.Info($"winget {string.Join(' ', arguments)}: {result.Message}", "Software");
            return result;
        }
        catch (Win32Exception)
        {
            return OperationResult.Fail(WingetMissing);
        }
    }

    private async Task<string?> GetVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            return (await RunAsync(["--version"], null, cancellationToken)).StdOut.Trim();
        }
        catch (Win32Exception ex)
        {
            _logger.Warning("WinGet wurde nicht gefunden: " + ex.Message, "Software");
            return null;
        }
    }

    private static Task<ProcessRunResult> RunAsync(string[] arguments, Action<string>? onLine, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync(Winget, arguments, Encoding.UTF8, onLine, cancellationToken: cancellationToken);

    private static string[] IdArgs(string id, string source) =>
        string.IsNullOrWhiteSpace(source) ? ["--id", id, "--exact"] : ["--id", id, "--exact", "--source", source];

    /// <summary>
    /// winget's lines as progress details; spinner and bare progress-bar lines are left out.
    /// </summary>
    private static Action<string>? Reporter(IProgress<SoftwareManagerProgress>? progress, string phase, int current = 0, int total = 0, double? percent = null) =>
        progress is null ? null : line =>
        {
            if (IsText(line))
                progress.Report(new(phase, line, current, total, percent));
        };

    private static bool IsText(string line) => line.Count(char.IsLetter) >= 3;

    private static string Tail(string output) =>
        string.Join(Environment.NewLine, output.Split(['\r', '\n']).Select(x => x.Trim()).Where(IsText).TakeLast(6));
}
