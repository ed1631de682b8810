/*
 * Loads the installed programs and Windows apps from the service into item view models, tracks
 * which ones the user ticks, and sends the removable ticked ones to the service for uninstall with
 * progress reporting. Each item gets RefreshSelectionSummary as a callback, so every selection
 * change recomputes the selection text, the administrator hint and CanRemove. IsBusy is the shared
 * guard: its setter re-evaluates both commands and the summary, so removal stays off while an
 * analysis or a removal runs. After a removal the list is analysed again, and the removal summary
 * is kept in front of the new status.
 */
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Security;
using MiWinMa.Software;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// Installed apps section of the cleanup page. Nothing is selected after an analysis; CanRemove and
/// the counts are derived from Items through RefreshSelectionSummary.
/// </summary>
public sealed class AppsCleanupViewModel : ObservableObject
{
    /// <summary>
    /// Supplies both the analysis and the removal; LoadAnalysisAsync and RemoveSelectedAsync are
    /// its only callers here.
    /// </summary>
    private readonly IInstalledAppsService _service;
    private readonly IPrivilegeService _privileges;
    private readonly IAppLogger _logger;

    private bool _isBusy;
    private bool _canRemove;
    private bool _requiresAdministratorForSelection;
    private double _progressValue;
    private string _statusText = "Noch nicht analysiert.";

    public AppsCleanupViewModel(
        IInstalledAppsService service,
        IPrivilegeService privileges,
        IAppLogger logger)
    {
        _service = service;
        _privileges = privileges;
        _logger = logger;

        Items = new ObservableCollection<InstalledAppItemViewModel>();
        // The can-execute lambdas read IsBusy and Items, so they only refresh when
        // NotifyCanExecuteChanged is called, which the IsBusy setter and LoadAnalysisAsync do.
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy);
        // Named in full: this namespace declares its own RelayCommand.
        ClearSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearSelection, () => !IsBusy && Items.Count > 0);
    }

    public ObservableCollection<InstalledAppItemViewModel> Items { get; }
    public IAsyncRelayCommand AnalyzeCommand { get; }
    public IRelayCommand ClearSelectionCommand { get; }

    public bool IsAdministrator => _privileges.IsAdministrator;

    /// <summary>
    /// Builds a new array on every read, so bindings only see a change when RefreshSelectionSummary
    /// raises this name; it also includes selected items that cannot be removed.
    /// </summary>
    public IReadOnlyList<InstalledAppItemViewModel> SelectedItems => Items.Where(x => x.IsSelected).ToArray();

    public string SelectionText => $"Ausgewählt: {SelectedItems.Count} App(s)";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only a real change triggers the follow-ups; the summary is recomputed because
            // CanRemove includes !IsBusy, so removal turns off when work starts and comes back
            // when it ends.
            if (SetProperty(ref _isBusy, value))
            {
                AnalyzeCommand.NotifyCanExecuteChanged();
                ClearSelectionCommand.NotifyCanExecuteChanged();
                RefreshSelectionSummary();
            }
        }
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

    public bool CanRemove
    {
        get => _canRemove;
        private set => SetProperty(ref _canRemove, value);
    }

    public bool RequiresAdministratorForSelection
    {
        get => _requiresAdministratorForSelection;
        private set => SetProperty(ref _requiresAdministratorForSelection, value);
    }

    public bool TryRestartElevated()
    {
        return _privileges.RestartElevated(null);
    }

    /// <summary>
    /// Returns null when nothing ran; otherwise the service result, or a failure counting one
    /// error if the call threw.
    /// </summary>
    public async Task<AppRemovalExecutionResult?> RemoveSelectedAsync()
    {
        // Selected items flagged as not removable are dropped here, so only removable ids reach
        // the service; the guard returns null on a busy, disabled or empty case before any state
        // changes.
        var selectedIds = SelectedItems.Where(x => x.CanRemove).Select(x => x.Id).ToArray();
        if (IsBusy || !CanRemove || selectedIds.Length == 0)
        {
            return null;
        }

        IsBusy = true;
        ProgressValue = 0;
        StatusText = "Sicherheitsprüfung läuft. Die installierten Apps werden unmittelbar vor der Deinstallation erneut eingelesen...";

        // Created on the UI thread, so the reports arrive there.
        var progress = new Progress<AppRemovalProgress>(value =>
        {
            // Percentage of apps done, e.g. Current 3 of Total 12 gives 25; a Total of 0 gives 0
            // instead of dividing by zero.
            ProgressValue = value.Total > 0 ? value.Current * 100.0 / value.Total : 0;
            // Without an app name only the stage is shown; otherwise the stage, the name and a
            // count such as 3/12.
            StatusText = string.IsNullOrWhiteSpace(value.AppName)
                ? value.Stage
                : $"{value.Stage}: {value.AppName} ({value.Current}/{value.Total})";
        });

        try
        {
            var result = await _service.RemoveAsync(selectedIds, progress);
            StatusText =
                $"{result.Result.Message} " +
                $"Erfolgreich: {result.RemovedCount} · " +
                $"Fehlgeschlagen: {result.FailedCount} · " +
                $"Übersprungen: {result.SkippedCount}";

            // Reloads the list so removed apps disappear; the removal summary is passed as the
            // prefix and stays in front of the new counts.
            await LoadAnalysisAsync(StatusText);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception from the removal or the reload ends here; it is logged and turned into
            // a failure result instead of being rethrown, so the caller gets a result whenever
            // work started.
            _logger.Error("App-Deinstallation in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "App-Deinstallation fehlgeschlagen: " + ex.Message;
            return new AppRemovalExecutionResult(
                MiWinMa.Core.Results.OperationResult.Fail("App-Deinstallation fehlgeschlagen.", ex.Message),
                0,
                1,
                0,
                false);
        }
        finally
        {
            // Runs after the reload, so the IsBusy setter recomputes CanRemove against the fresh
            // list.
            IsBusy = false;
        }
    }

    private async Task AnalyzeAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = "Installierte Programme und Windows-Apps werden eingelesen. Es wird nichts verändert...";

        try
        {
            await LoadAnalysisAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("App-Analyse in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAnalysisAsync(string? prefix = null)
    {
        // Awaited before Items is cleared, so an analysis that throws leaves the previous list in
        // place.
        var analysis = await _service.AnalyzeAsync();

        Items.Clear();
        foreach (var app in analysis.Apps)
        {
            // Each item calls RefreshSelectionSummary when its IsSelected changes, keeping the
            // summary in step with the ticks.
            Items.Add(new InstalledAppItemViewModel(app, RefreshSelectionSummary));
        }

        // An AppX read error still lists the desktop programs, so the error is appended.
        var newStatus = !analysis.Success
            ? "Analyse fehlgeschlagen: " + analysis.Error
            : $"{analysis.Apps.Count} App(s) gefunden · Desktop: {analysis.DesktopCount} · Windows-Apps: {analysis.WindowsAppCount} · " +
              $"Entfernbar: {analysis.RemovableCount} · Geschützt: {analysis.ProtectedCount} · {analysis.Duration.TotalSeconds:0.0} s" +
              (string.IsNullOrWhiteSpace(analysis.Error) ? string.Empty : " · " + analysis.Error);

        // With a prefix such as the removal summary, the status reads "prefix | Neu analysiert:
        // counts".
        StatusText = string.IsNullOrWhiteSpace(prefix)
            ? newStatus
            : prefix + " | Neu analysiert: " + newStatus;

        // The new items start unselected, so this resets the counts and CanRemove; the clear
        // command depends on Items.Count and has to be re-evaluated after the list changed.
        RefreshSelectionSummary();
        ClearSelectionCommand.NotifyCanExecuteChanged();
    }

    private void RefreshSelectionSummary()
    {
        // Counts only selected items that can be removed, so ticking a protected app neither asks
        // for administrator rights nor enables removal.
        var selected = SelectedItems.Where(x => x.CanRemove).ToArray();
        // Both are computed properties, so they have to be raised by name for the view to read
        // them again.
        Raise(nameof(SelectedItems));
        Raise(nameof(SelectionText));
        RequiresAdministratorForSelection = selected.Any(x => x.RequiresAdministrator);
        CanRemove = !IsBusy && selected.Length > 0;
    }

    private void ClearSelection()
    {
        foreach (var item in Items)
        {
            // Each change fires the item's callback, so the summary is recomputed per changed
            // item; the call after the loop covers the case where no item changed.
            item.IsSelected = false;
        }

        RefreshSelectionSummary();
    }
}

/// <summary>
/// Wraps one InstalledAppInfo for the list: the data is copied once, and only IsSelected changes
/// afterwards, reporting each change through the callback passed by the owner.
/// </summary>
public sealed class InstalledAppItemViewModel : ObservableObject
{
    private readonly Action _selectionChanged;

    private bool _isSelected;

    public InstalledAppItemViewModel(InstalledAppInfo app, Action selectionChanged)
    {
        _selectionChanged = selectionChanged;

        Id = app.Id;
        Name = app.Name;
        // A missing publisher or version becomes an empty string, so the columns never show null.
        Publisher = app.Publisher ?? string.Empty;
        Version = app.Version ?? string.Empty;
        Kind = app.Kind;
        Risk = app.Risk;
        RiskReason = app.RiskReason;
        CanRemove = app.CanRemove;
        RequiresAdministrator = app.RequiresAdministrator;
    }

    public string Id { get; }
    public string Name { get; }
    public string Publisher { get; }
    public string Version { get; }
    public InstalledAppKind Kind { get; }
    public RiskLevel Risk { get; }
    public string RiskReason { get; }
    public bool CanRemove { get; }
    public bool RequiresAdministrator { get; }

    public string KindText => Kind == InstalledAppKind.WindowsApp
        ? "Windows-App/Tool"
        : "Desktop-Programm";

    /// <summary>
    /// Any risk value other than the three named ones is shown as protected.
    /// </summary>
    public string RiskText => Risk switch
    {
        RiskLevel.Green => "Grün – entfernbar",
        RiskLevel.Orange => "Orange – prüfen",
        RiskLevel.Red => "Rot – geschützt",
        _ => "Geschützt"
    };

    public string AdminText => RequiresAdministrator
        ? "Admin"
        : "Benutzer";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the same value
            // again does not call the owner.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged();
            }
        }
    }
}
