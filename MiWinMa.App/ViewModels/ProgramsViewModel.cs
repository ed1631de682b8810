/*
 * Drives the Programs tab by turning user commands into calls on ISoftwareCatalogService: update
 * scans, source refreshes, upgrades, search, single and multi-package installs, and offline
 * downloads. The results and progress from each call are mirrored into bindable text, progress and
 * collection properties. Each long-running action follows the same shape: it guards on IsBusy,
 * sets IsBusy and a starting phase, awaits the service with a Progress callback from
 * CreateProgress, writes the outcome, and clears IsBusy in finally. IsBusy, the update row
 * selections, the selected package and the offline folder all feed NotifyCommandState, which
 * recomputes the two cached Can* flags and re-queries every command. The curated catalog is the
 * static CuratedProgramItem.AllItems, whose selection changes flow back through
 * RefreshCatalogSelectionState.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;
using MiWinMa.Software;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// Bridges the reviewed WinGet software services into the WPF tab. Update discovery, search and
/// downloads are always split into explicit user-triggered actions because they can contact
/// external software sources and may download packages.
/// </summary>
public sealed class ProgramsViewModel : SectionViewModel
{
    /// <summary>
    /// Performs all WinGet work; this view model only formats the results and progress reports it
    /// returns.
    /// </summary>
    private readonly ISoftwareCatalogService _softwareService;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Single gate shared by every long-running action; its setter re-evaluates all command states.
    /// </summary>
    private bool _isBusy;
    private double _progressValue;
    private bool _isProgressIndeterminate;
    private string _wingetStatusText = "WinGet noch nicht geprüft.";
    private string _phaseText = "Bereit";
    private string _statusText = "Mit „Programme prüfen“ nach verfügbaren Updates suchen.";
    private string _updateSummaryText = "Noch nicht geprüft.";
    private string _searchText = string.Empty;
    private string _searchStatusText = "Programmname oder WinGet-ID eingeben.";
    /// <summary>
    /// The package that the install and offline download commands act on, set either from a search
    /// result or, via SelectedCatalogProgram, from a catalog item.
    /// </summary>
    private SoftwareSearchPackageInfo? _selectedSearchPackage;
    private string _offlineFolder = string.Empty;
    private string _offlineStatusText = "Noch kein Offline-Zielordner ausgewählt.";
    private string _selectedPackageText = "Kein Programm ausgewählt.";
    private string _offlineFolderText = "Noch kein Offline-Zielordner ausgewählt.";
    /// <summary>
    /// Cached derived flags written only by NotifyCommandState and used as the CanExecute of the
    /// upgrade and offline download commands.
    /// </summary>
    private bool _canUpgradeSelected;
    private bool _canDownloadOffline;
    /// <summary>
    /// "Alle" is the no-filter sentinel, compared case-insensitively in RefreshCatalogPrograms.
    /// </summary>
    private string _selectedCatalogCategory = "Alle";
    private CuratedProgramItem? _selectedCatalogProgram;
    private string _catalogSelectionText = "Keine Programme ausgewählt.";

    public ProgramsViewModel(
        ISoftwareCatalogService softwareService,
        IAppLogger logger)
        : base(
            "Programme",
            "Installierte Programme mit WinGet prüfen, gezielt aktualisieren, neue Software suchen und Offlinepakete vorbereiten.")
    {
        _softwareService = softwareService;
        _logger = logger;

        // Builds the category filter list from the catalog. Names differing only in case collapse
        // to the first spelling seen, and the result is sorted culture-aware, e.g. "Tools",
        // "tools", "Browser" become "Browser", "Tools".
        foreach (var category in CuratedProgramItem.AllItems
                                                  .Select(x => x.Category)
                                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                                  .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            CatalogCategories.Add(category);
        }

        // The no-filter entry is inserted after sorting so it always stays first.
        CatalogCategories.Insert(0, "Alle");

        foreach (var item in CuratedProgramItem.AllItems)
        {
            // Subscribes once per catalog item for the lifetime of this view model, so ticking any
            // item, visible or not, updates the count text and the three catalog commands.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(CuratedProgramItem.IsSelected))
                {
                    RefreshCatalogSelectionState();
                }
            };
        }

        // Reads only SelectedCatalogCategory, which starts as "Alle", so the full catalog is shown
        // initially.
        RefreshCatalogPrograms();

        // The CanExecute lambdas read IsBusy and collections. They are re-queried only when
        // NotifyCommandState or RefreshCatalogSelectionState calls NotifyCanExecuteChanged.
        ScanUpdatesCommand = new AsyncRelayCommand(ScanUpdatesAsync, () => !IsBusy);
        RefreshSourcesCommand = new AsyncRelayCommand(RefreshSourcesAsync, () => !IsBusy);
        // Enabled only while at least one row with an available update is still unticked.
        SelectUpdatesCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectAllUpdates, () => !IsBusy && Updates.Any(x => x.IsUpdateAvailable && !x.IsSelected));
        ClearUpdatesCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearUpdateSelection, () => !IsBusy && Updates.Any(x => x.IsSelected));
        // Uses the cached flag rather than querying Updates, so it depends on NotifyCommandState
        // having run after the last selection change.
        UpgradeSelectedCommand = new AsyncRelayCommand(UpgradeSelectedAsync, () => CanUpgradeSelected);
        // Needs at least two non-space characters; e.g. " a " trims to one and keeps search
        // disabled. SearchAsync repeats this check.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => !IsBusy && SearchText.Trim().Length >= 2);
        InstallSelectedCommand = new AsyncRelayCommand(InstallSelectedAsync, () => !IsBusy && SelectedSearchPackage is not null);
        InstallCatalogSelectedCommand = new AsyncRelayCommand(InstallCatalogSelectedAsync, () => !IsBusy && CuratedProgramItem.AllItems.Any(x => x.IsSelected));
        // Looks only at the filtered CatalogPrograms, so it disables once every visible selectable
        // item is ticked, whatever the state of other categories.
        SelectVisibleCatalogCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectVisibleCatalog, () => !IsBusy && CatalogPrograms.Any(x => x.CanSelectForInstall && !x.IsSelected));
        ClearCatalogSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearCatalogSelection, () => !IsBusy && CuratedProgramItem.AllItems.Any(x => x.IsSelected));
        SelectOfflineFolderCommand = new AsyncRelayCommand(SelectOfflineFolderAsync, () => !IsBusy);
        // Uses the cached CanDownloadOffline flag, so it follows NotifyCommandState like the
        // upgrade command.
        DownloadOfflineCommand = new AsyncRelayCommand(DownloadOfflineAsync, () => CanDownloadOffline);

        // Sets the initial count text; all command properties are assigned by now, so the
        // NotifyCanExecuteChanged calls inside it have targets.
        RefreshCatalogSelectionState();
    }

    /// <summary>
    /// One row per package WinGet matched in the last scan, including those without an update;
    /// cleared at the start of each scan.
    /// </summary>
    public ObservableCollection<SoftwareUpdateRowViewModel> Updates { get; } = [];

    public ObservableCollection<SoftwareSearchPackageInfo> SearchResults { get; } = [];
    public ObservableCollection<string> CatalogCategories { get; } = [];
    /// <summary>
    /// Filtered, sorted view of CuratedProgramItem.AllItems holding the same item instances, so
    /// ticks survive category changes.
    /// </summary>
    public ObservableCollection<CuratedProgramItem> CatalogPrograms { get; } = [];

    public IAsyncRelayCommand ScanUpdatesCommand { get; }

    public IAsyncRelayCommand RefreshSourcesCommand { get; }

    public IRelayCommand SelectUpdatesCommand { get; }

    public IRelayCommand ClearUpdatesCommand { get; }

    public IAsyncRelayCommand UpgradeSelectedCommand { get; }

    public IAsyncRelayCommand SearchCommand { get; }

    public IAsyncRelayCommand InstallSelectedCommand { get; }

    public IAsyncRelayCommand InstallCatalogSelectedCommand { get; }
    public IRelayCommand SelectVisibleCatalogCommand { get; }
    public IRelayCommand ClearCatalogSelectionCommand { get; }

    public IAsyncRelayCommand SelectOfflineFolderCommand { get; }

    public IAsyncRelayCommand DownloadOfflineCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns false for an unchanged value, so commands are only re-evaluated
            // on a real transition.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommandState();
            }
        }
    }

    public string WingetStatusText
    {
        get => _wingetStatusText;
        private set => SetProperty(ref _wingetStatusText, value);
    }

    public string PhaseText
    {
        get => _phaseText;
        private set => SetProperty(ref _phaseText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    public string UpdateSummaryText
    {
        get => _updateSummaryText;
        private set => SetProperty(ref _updateSummaryText, value);
    }

    public string SelectedCatalogCategory
    {
        get => _selectedCatalogCategory;
        set
        {
            // A null from the binding falls back to the no-filter sentinel, and the visible list
            // is rebuilt only when the value actually changes.
            if (SetProperty(ref _selectedCatalogCategory, value ?? "Alle"))
            {
                RefreshCatalogPrograms();
            }
        }
    }

    public CuratedProgramItem? SelectedCatalogProgram
    {
        get => _selectedCatalogProgram;
        set
        {
            // Mirrors a catalog pick into SelectedSearchPackage with fixed version and source
            // text, so the shared install and offline commands act on it. Setting null leaves the
            // previous SelectedSearchPackage in place.
            if (SetProperty(ref _selectedCatalogProgram, value) && value is not null)
            {
                SelectedSearchPackage = new SoftwareSearchPackageInfo(
                    value.Name,
                    value.Id,
                    "aktuell",
                    "winget",
                    value.Description);
            }
        }
    }

    public string CatalogSelectionText
    {
        get => _catalogSelectionText;
        private set => SetProperty(ref _catalogSelectionText, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Only SearchCommand depends on the text, so only that command is re-queried.
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                SearchCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string SearchStatusText
    {
        get => _searchStatusText;
        private set => SetProperty(ref _searchStatusText, value);
    }

    public SoftwareSearchPackageInfo? SelectedSearchPackage
    {
        get => _selectedSearchPackage;
        set
        {
            // Rebuilds the summary line and re-runs NotifyCommandState, because CanDownloadOffline
            // and InstallSelectedCommand depend on the chosen package.
            if (SetProperty(ref _selectedSearchPackage, value))
            {
                SelectedPackageText = value is null
                    ? "Kein Programm ausgewählt."
                    : $"{value.Name} · {value.Id} · Version {value.Version} · Quelle {value.DisplaySource}";
                NotifyCommandState();
            }
        }
    }

    public string SelectedPackageText
    {
        get => _selectedPackageText;
        private set => SetProperty(ref _selectedPackageText, value);
    }

    public string OfflineFolder
    {
        get => _offlineFolder;
        private set
        {
            // The display text shows a hint while the folder is blank. NotifyCommandState follows
            // because CanDownloadOffline needs a non-blank folder.
            if (SetProperty(ref _offlineFolder, value))
            {
                OfflineFolderText = string.IsNullOrWhiteSpace(OfflineFolder)
                    ? "Noch kein Offline-Zielordner ausgewählt."
                    : OfflineFolder;
                NotifyCommandState();
            }
        }
    }

    public string OfflineFolderText
    {
        get => _offlineFolderText;
        private set => SetProperty(ref _offlineFolderText, value);
    }

    public string OfflineStatusText
    {
        get => _offlineStatusText;
        private set => SetProperty(ref _offlineStatusText, value);
    }

    public bool CanUpgradeSelected
    {
        get => _canUpgradeSelected;
        private set => SetProperty(ref _canUpgradeSelected, value);
    }

    public bool CanDownloadOffline
    {
        get => _canDownloadOffline;
        private set => SetProperty(ref _canDownloadOffline, value);
    }

    /// <summary>
    /// Scans installed packages for updates, rebuilds Updates, and writes each match back onto the
    /// curated catalog items so their installed state reflects this scan.
    /// </summary>
    private async Task ScanUpdatesAsync()
    {
        // Second guard besides CanExecute; it returns without touching any state.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "Programme prüfen";
        StatusText = "Bitte warten – WinGet prüft installierte Programme auf verfügbare Updates...";
        // Old rows are dropped before the call, so a failed scan leaves the list empty rather than
        // stale.
        Updates.Clear();
        UpdateSummaryText = "Prüfung läuft...";

        try
        {
            // The Progress is created here on the UI thread, so its callbacks are posted back to
            // it and may set bound properties.
            var result = await _softwareService.ScanUpdatesAsync(CreateProgress());
            // WinGet availability is reported even when the scan itself failed.
            WingetStatusText = result.WingetAvailable ? "WinGet " + result.WingetVersion + " · bereit" : "WinGet nicht verfügbar";

            // A reported failure shows a warning and returns. Finally still clears IsBusy, and
            // catalog items keep their previous installed state.
            if (!result.Success)
            {
                UpdateSummaryText = "Update-Prüfung fehlgeschlagen.";
                StatusText = result.Error ?? "WinGet konnte die Programme nicht prüfen.";
                PhaseText = "Fehler";
                IsProgressIndeterminate = false;
                MessageBox.Show(
                    StatusText,
                    "MiWinMa – Programme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            foreach (var update in result.Updates)
            {
                var row = new SoftwareUpdateRowViewModel(update);
                // Each row forwards selection changes to NotifyCommandState, so the upgrade,
                // select-all and clear commands follow checkbox clicks.
                row.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(SoftwareUpdateRowViewModel.IsSelected))
                    {
                        NotifyCommandState();
                    }
                };
                Updates.Add(row);
            }

            // Looks up packages by id ignoring case, so catalog ids match WinGet ids whatever
            // their casing. A duplicate id in the result makes ToDictionary throw, which ends in
            // the catch below.
            var updatesById = result.Updates.ToDictionary(
                x => x.Id,
                x => x,
                StringComparer.OrdinalIgnoreCase);

            foreach (var catalogItem in CuratedProgramItem.AllItems)
            {
                // TryGetValue leaves matchedUpdate null for catalog items WinGet did not report,
                // and that null is passed on, so every catalog item is updated on each successful
                // scan.
                updatesById.TryGetValue(catalogItem.Id, out var matchedUpdate);
                catalogItem.ApplyInstalledState(matchedUpdate);
            }

            var updateCount = result.Updates.Count(x => x.UpdateAvailable);
            // Three outcomes: no matched packages, all current, or some updates. E.g. 12 matched
            // packages with 3 upgradable produce "12 … · 3 Update(s) verfügbar"; no row is
            // preselected.
            UpdateSummaryText = result.Updates.Count == 0
                ? "WinGet konnte keine installierten Programme eindeutig einem Paket zuordnen."
                : updateCount == 0
                    ? $"{result.Updates.Count} von WinGet zugeordnete Programme erkannt · alles aktuell."
                    : $"{result.Updates.Count} von WinGet zugeordnete Programme erkannt · {updateCount} Update(s) verfügbar. Nichts wird automatisch ausgewählt.";

            // A non-blank service warning is appended to the status rather than treated as
            // failure.
            StatusText = string.IsNullOrWhiteSpace(result.Warning)
                ? "Prüfung abgeschlossen."
                : "Prüfung abgeschlossen. Hinweis: " + result.Warning;
            PhaseText = "Prüfung abgeschlossen";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
        }
        catch (Exception ex)
        {
            _logger.Error("WinGet-Programmprüfung fehlgeschlagen.", ex, "UI");
            StatusText = ex.Message;
            UpdateSummaryText = "Update-Prüfung fehlgeschlagen.";
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            MessageBox.Show(ex.Message, "MiWinMa – Programme", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed result, so the
            // tab is unlocked again.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks WinGet to refresh its configured sources. Unlike the scan, a failed result only changes
    /// the status line and phase, without a message box.
    /// </summary>
    private async Task RefreshSourcesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "WinGet-Quellen aktualisieren";
        StatusText = "Bitte warten – WinGet aktualisiert seine konfigurierten Quellen...";

        try
        {
            var result = await _softwareService.RefreshCatalogAsync(CreateProgress());
            // Appends only the last non-empty line of the details; e.g. details ending in
            // "Done\r\n" add " Done".
            StatusText = string.IsNullOrWhiteSpace(result.Details)
                ? result.Message
                : result.Message + " " + LastLine(result.Details);
            PhaseText = result.IsSuccess ? "Quellen aktualisiert" : "Hinweis";
            // The bar drops back to 0 on failure, so a full bar appears only on success.
            ProgressValue = result.IsSuccess ? 100 : 0;
            IsProgressIndeterminate = false;
        }
        catch (Exception ex)
        {
            _logger.Error("WinGet-Quellenaktualisierung fehlgeschlagen.", ex, "UI");
            StatusText = ex.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            MessageBox.Show(ex.Message, "MiWinMa – WinGet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Ticks only rows that actually offer an update; other rows stay unticked.
    /// </summary>
    private void SelectAllUpdates()
    {
        foreach (var update in Updates.Where(x => x.IsUpdateAvailable))
        {
            update.IsSelected = true;
        }

        // Each changed IsSelected already triggers NotifyCommandState through the row handler;
        // this call also refreshes when nothing changed.
        NotifyCommandState();
    }
    private void ClearUpdateSelection()
    {
        foreach (var update in Updates)
        {
            update.IsSelected = false;
        }

        NotifyCommandState();
    }

    /// <summary>
    /// Confirms, then upgrades the ticked rows by id through the service, reports the counts and
    /// clears the ticks. It does not rescan, so Updates still shows the pre-upgrade state.
    /// </summary>
    private async Task UpgradeSelectedAsync()
    {
        // Snapshot taken before the dialog, so the count the user confirms matches the ids that
        // are sent.
        var selected = Updates.Where(x => x.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        var result = MessageBox.Show(
            $"{selected.Length} ausgewählte(s) Programm(e) aktualisieren?\n\n" +
            "MiWinMa prüft die Update-Liste direkt vorher erneut. WinGet-Pins, Hashprüfungen und Paketregeln werden nicht umgangen. Ein Neustart wird niemals automatisch ausgelöst.",
            "MiWinMa – Programme aktualisieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "Programme aktualisieren";
        StatusText = "Bitte warten – Snapshot und Sicherheitsprüfung werden vorbereitet...";

        try
        {
            // Only package ids are sent; the names and versions shown in the rows are not used
            // here.
            var identifiers = selected.Select(x => x.Id).ToArray();
            var upgrade = await _softwareService.UpgradeAsync(identifiers, CreateProgress());
            StatusText = upgrade.Result.Message;
            PhaseText = upgrade.FailedCount == 0 ? "Aktualisierung abgeschlossen" : "Mit Fehlern abgeschlossen";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
            // Summary built from the three service counters, e.g. "2 erfolgreich · 1 Fehler · 0
            // übersprungen".
            UpdateSummaryText = $"{upgrade.SuccessfulCount} erfolgreich · {upgrade.FailedCount} Fehler · {upgrade.SkippedCount} übersprungen. Für einen frischen Stand erneut „Programme prüfen“ starten.";
            // Unticking also refreshes the command state, which disables upgrade until the user
            // selects again.
            ClearUpdateSelection();

            MessageBox.Show(
                $"{upgrade.Result.Message}\n\nErfolgreich: {upgrade.SuccessfulCount}\nFehler: {upgrade.FailedCount}\nÜbersprungen: {upgrade.SkippedCount}" +
                (upgrade.RequiresRestart ? "\n\nEin Neustart kann erforderlich sein. MiWinMa startet nicht automatisch neu." : string.Empty),
                "MiWinMa – Programmupdates",
                MessageBoxButton.OK,
                upgrade.FailedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _logger.Error("Programmupdates fehlgeschlagen.", ex, "UI");
            StatusText = ex.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            MessageBox.Show(ex.Message, "MiWinMa – Programmupdates", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }


    /// <summary>
    /// Rebuilds CatalogPrograms in place, so bound views keep the same collection instance. Items
    /// are sorted by category, then by name, both culture-aware and ignoring case.
    /// </summary>
    private void RefreshCatalogPrograms()
    {
        CatalogPrograms.Clear();

        IEnumerable<CuratedProgramItem> visible = CuratedProgramItem.AllItems;
        if (!string.Equals(SelectedCatalogCategory, "Alle", StringComparison.OrdinalIgnoreCase))
        {
            visible = visible.Where(x => string.Equals(x.Category, SelectedCatalogCategory, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var item in visible.OrderBy(x => x.Category, StringComparer.CurrentCultureIgnoreCase)
                                   .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            CatalogPrograms.Add(item);
        }
    }

    /// <summary>
    /// Counts ticks across the whole catalog, not just the visible filter, and re-queries only the
    /// three catalog commands.
    /// </summary>
    private void RefreshCatalogSelectionState()
    {
        var selected = CuratedProgramItem.AllItems.Count(x => x.IsSelected);
        CatalogSelectionText = selected switch
        {
            0 => "Keine Programme ausgewählt.",
            1 => "1 Programm zur Installation ausgewählt.",
            _ => $"{selected} Programme zur Installation ausgewählt."
        };

        InstallCatalogSelectedCommand.NotifyCanExecuteChanged();
        SelectVisibleCatalogCommand.NotifyCanExecuteChanged();
        ClearCatalogSelectionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ticks every item in the current filter; items in hidden categories keep their state.
    /// </summary>
    private void SelectVisibleCatalog()
    {
        foreach (var item in CatalogPrograms)
        {
            item.IsSelected = true;
        }

        // Each IsSelected change already fires the per-item handler; this final call refreshes
        // once more after the loop.
        RefreshCatalogSelectionState();
    }

    /// <summary>
    /// Clears ticks in all categories, including ones not currently shown.
    /// </summary>
    private void ClearCatalogSelection()
    {
        foreach (var item in CuratedProgramItem.AllItems)
        {
            item.IsSelected = false;
        }

        RefreshCatalogSelectionState();
    }

    /// <summary>
    /// Installs the ticked catalog items one after another without a progress callback. It tracks
    /// its own determinate progress, success and failure counts, and a per-item detail list for the
    /// final message.
    /// </summary>
    private async Task InstallCatalogSelectedAsync()
    {
        var selected = CuratedProgramItem.AllItems.Where(x => x.IsSelected).ToArray();
        // Returns before any dialog when nothing is ticked or another action is running.
        if (selected.Length == 0 || IsBusy)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            $"{selected.Length} ausgewählte(s) Programm(e) nacheinander installieren?\n\n" +
            string.Join("\n", selected.Select(x => "• " + x.Name)) +
            "\n\nWinGet löst jedes Paket über seine eindeutige ID auf. Bereits installierte Pakete werden durch --no-upgrade nicht still aktualisiert.",
            "MiWinMa – Programme installieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        // Determinate from the start, because progress comes from the item index rather than from
        // the service.
        IsProgressIndeterminate = false;
        PhaseText = "Programme installieren";
        var successful = 0;
        var failed = 0;
        var requiresRestart = false;
        var details = new List<string>();

        try
        {
            // A failed item does not stop the loop; only an exception aborts the remaining items
            // and goes to the catch.
            for (var index = 0; index < selected.Length; index++)
            {
                var item = selected[index];
                // Progress is set before and after each item; e.g. with 4 items, the second one
                // moves the bar from 25 to 50.
                ProgressValue = index * 100d / selected.Length;
                StatusText = $"Bitte warten – {index + 1} von {selected.Length}: {item.Name} wird installiert...";

                var package = new SoftwareSearchPackageInfo(item.Name, item.Id, "aktuell", "winget", item.Description);
                var execution = await _softwareService.InstallAsync(package);
                // A restart hint from any single package is kept for the final message.
                requiresRestart |= execution.RequiresRestart;

                if (execution.Result.IsSuccess)
                {
                    successful++;
                    details.Add("OK: " + item.Name);
                    // Successful items are unticked, so a retry runs only the failures. Each
                    // untick also updates the count via the item handler.
                    item.IsSelected = false;
                }
                else
                {
                    failed++;
                    details.Add("FEHLER: " + item.Name + " – " + execution.Result.Message);
                }

                ProgressValue = (index + 1) * 100d / selected.Length;
            }

            PhaseText = failed == 0 ? "Installation abgeschlossen" : "Mit Fehlern abgeschlossen";
            StatusText = failed == 0
                ? $"{successful} Programm(e) wurden verarbeitet."
                : $"{successful} erfolgreich · {failed} fehlgeschlagen.";

            MessageBox.Show(
                $"Erfolgreich: {successful}\nFehler: {failed}" +
                (requiresRestart ? "\n\nEin Neustart kann erforderlich sein. MiWinMa startet nicht automatisch neu." : string.Empty) +
                (details.Count > 0 ? "\n\n" + string.Join("\n", details) : string.Empty),
                "MiWinMa – Programminstallation",
                MessageBoxButton.OK,
                failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _logger.Error("Mehrfachinstallation fehlgeschlagen.", ex, "UI");
            StatusText = ex.Message;
            PhaseText = "Fehler";
            MessageBox.Show(ex.Message, "MiWinMa – Programminstallation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Resetting the progress mode and refreshing the count here also covers the exception
            // path, where items installed before the exception are already unticked.
            IsProgressIndeterminate = false;
            IsBusy = false;
            RefreshCatalogSelectionState();
        }
    }

    /// <summary>
    /// Runs a WinGet search and fills SearchResults. The length check uses the trimmed text, but
    /// the service receives SearchText unchanged.
    /// </summary>
    private async Task SearchAsync()
    {
        if (IsBusy || SearchText.Trim().Length < 2)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "Programme suchen";
        StatusText = "Bitte warten – WinGet sucht nach „" + SearchText.Trim() + "“...";
        SearchStatusText = "Suche läuft...";
        // Results and the chosen package are cleared up front, which also disables install and
        // offline download until a new result is picked.
        SearchResults.Clear();
        SelectedSearchPackage = null;

        try
        {
            var result = await _softwareService.SearchAsync(SearchText, CreateProgress());
            WingetStatusText = result.WingetAvailable ? "WinGet " + result.WingetVersion + " · bereit" : "WinGet nicht verfügbar";

            // Search failures only update the status texts; no message box is shown.
            if (!result.Success)
            {
                SearchStatusText = result.Error ?? "Suche fehlgeschlagen.";
                StatusText = SearchStatusText;
                PhaseText = "Fehler";
                IsProgressIndeterminate = false;
                return;
            }

            foreach (var package in result.Packages)
            {
                SearchResults.Add(package);
            }

            // E.g. 7 packages produce "7 Treffer…", asking the user to verify id and source before
            // installing.
            SearchStatusText = result.Packages.Count == 0
                ? "Keine passenden WinGet-Pakete gefunden."
                : $"{result.Packages.Count} Treffer. Bitte Paket-ID und Quelle vor der Installation prüfen.";
            StatusText = string.IsNullOrWhiteSpace(result.Warning)
                ? "Programmsuche abgeschlossen."
                : "Programmsuche abgeschlossen. Hinweis: " + result.Warning;
            PhaseText = "Suche abgeschlossen";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
        }
        catch (Exception ex)
        {
            _logger.Error("WinGet-Programmsuche fehlgeschlagen.", ex, "UI");
            SearchStatusText = ex.Message;
            StatusText = ex.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Installs the single SelectedSearchPackage after a confirmation that shows its id, version
    /// and source.
    /// </summary>
    private async Task InstallSelectedAsync()
    {
        // Captured into a local, so the dialog, the install and the status text all refer to the
        // same package even if the selection changes meanwhile.
        var package = SelectedSearchPackage;
        if (package is null || IsBusy)
        {
            return;
        }

        var result = MessageBox.Show(
            $"„{package.Name}“ installieren?\n\nID: {package.Id}\nVersion: {package.Version}\nQuelle: {package.DisplaySource}\n\n" +
            "MiWinMa übergibt die Installation an WinGet. Bei einem bereits installierten Paket verhindert --no-upgrade ein unbeabsichtigtes Update.",
            "MiWinMa – Programm installieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "Programm installieren";
        StatusText = "Bitte warten – " + package.Name + " wird installiert...";

        try
        {
            var execution = await _softwareService.InstallAsync(package, CreateProgress());
            StatusText = execution.Result.Message;
            PhaseText = execution.Result.IsSuccess ? "Installation abgeschlossen" : "Installation fehlgeschlagen";
            // The bar reaches 100 only on success; a restart flag from the service is only
            // mentioned in the message.
            ProgressValue = execution.Result.IsSuccess ? 100 : 0;
            IsProgressIndeterminate = false;

            MessageBox.Show(
                execution.Result.Message + (execution.RequiresRestart ? "\n\nEin Neustart kann erforderlich sein. MiWinMa startet nicht automatisch neu." : string.Empty),
                "MiWinMa – Programm installieren",
                MessageBoxButton.OK,
                execution.Result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _logger.Error("Programminstallation fehlgeschlagen.", ex, "UI");
            StatusText = ex.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            MessageBox.Show(ex.Message, "MiWinMa – Programm installieren", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Synchronous folder picker wrapped in a completed Task to fit the async command; cancelling
    /// the dialog leaves the current folder unchanged.
    /// </summary>
    private Task SelectOfflineFolderAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "MiWinMa Offline-Softwareordner auswählen",
            Multiselect = false
        };

        // ShowDialog returns bool?, so only an explicit true counts as a chosen folder.
        if (dialog.ShowDialog() == true)
        {
            // Setting OfflineFolder runs NotifyCommandState, which can enable the download
            // command.
            OfflineFolder = dialog.FolderName;
            OfflineStatusText = "Offline-Zielordner gewählt. Ein WinGet-Paket aus der Suche kann jetzt heruntergeladen werden.";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Downloads the selected package into OfflineFolder through the service without asking for
    /// confirmation; a message box appears only on failure or exception.
    /// </summary>
    private async Task DownloadOfflineAsync()
    {
        var package = SelectedSearchPackage;
        // Relies on the cached CanDownloadOffline, which is false while busy, without a selected
        // package that supports offline download, or with a blank folder.
        if (package is null || !CanDownloadOffline)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "Offlinepaket laden";
        StatusText = "Bitte warten – Offlinebestand für " + package.Name + " wird geladen...";
        OfflineStatusText = StatusText;

        try
        {
            // The service receives the folder as chosen; on success, the message below shows the
            // target folder the service reports back.
            var download = await _softwareService.DownloadOfflineAsync(package, OfflineFolder, CreateProgress());
            OfflineStatusText = download.Result.IsSuccess
                ? download.Result.Message + " Ordner: " + download.TargetFolder
                : download.Result.Message;
            StatusText = OfflineStatusText;
            PhaseText = download.Result.IsSuccess ? "Offlinepaket geladen" : "Download fehlgeschlagen";
            ProgressValue = download.Result.IsSuccess ? 100 : 0;
            IsProgressIndeterminate = false;

            if (!download.Result.IsSuccess)
            {
                // Details, when present, are shown below the message after a blank line.
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(download.Result.Details)
                        ? download.Result.Message
                        : download.Result.Message + "\n\n" + download.Result.Details,
                    "MiWinMa – Offlinepaket",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Offline-Programmpaket konnte nicht geladen werden.", ex, "UI");
            OfflineStatusText = ex.Message;
            StatusText = ex.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            MessageBox.Show(ex.Message, "MiWinMa – Offlinepaket", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each call creates a new Progress whose callback is posted through the synchronization
    /// context captured at creation; every caller here runs on the UI thread.
    /// </summary>
    private Progress<SoftwareManagerProgress> CreateProgress()
    {
        return new Progress<SoftwareManagerProgress>(update =>
        {
            PhaseText = update.Phase;
            // The phase is always overwritten, while a blank detail keeps the previous status
            // text.
            if (!string.IsNullOrWhiteSpace(update.Detail))
            {
                StatusText = update.Detail;
            }

            // A percentage switches to determinate mode, clamped to 0..100, e.g. 130 shows as 100;
            // a missing percentage switches to indeterminate mode.
            if (update.Percent is { } percent)
            {
                ProgressValue = Math.Clamp(percent, 0, 100);
                IsProgressIndeterminate = false;
            }
            else
            {
                IsProgressIndeterminate = true;
            }
        });
    }

    /// <summary>
    /// Central refresh for the cached Can* flags and all twelve commands; call it after any change
    /// to IsBusy, row selection, the selected package or the offline folder.
    /// </summary>
    private void NotifyCommandState()
    {
        // The flags are set before the NotifyCanExecuteChanged calls, because the upgrade and
        // download commands read them.
        CanUpgradeSelected = !IsBusy && Updates.Any(x => x.IsSelected);
        // The property pattern is false both for a null package and for one without offline
        // support.
        CanDownloadOffline = !IsBusy
                             && SelectedSearchPackage is { SupportsOfflineDownload: true }
                             && !string.IsNullOrWhiteSpace(OfflineFolder);

        ScanUpdatesCommand.NotifyCanExecuteChanged();
        RefreshSourcesCommand.NotifyCanExecuteChanged();
        SelectUpdatesCommand.NotifyCanExecuteChanged();
        ClearUpdatesCommand.NotifyCanExecuteChanged();
        UpgradeSelectedCommand.NotifyCanExecuteChanged();
        SearchCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        InstallCatalogSelectedCommand.NotifyCanExecuteChanged();
        SelectVisibleCatalogCommand.NotifyCanExecuteChanged();
        ClearCatalogSelectionCommand.NotifyCanExecuteChanged();
        SelectOfflineFolderCommand.NotifyCanExecuteChanged();
        DownloadOfflineCommand.NotifyCanExecuteChanged();
    }

    private static string LastLine(string text)
    {
        // Returns the last non-empty trimmed line, e.g. "a\r\n b \r\n" gives "b", or an empty
        // string when the text holds only whitespace and line breaks.
        return text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .LastOrDefault() ?? string.Empty;
    }
}
