/*
 * Drives a two-phase registry cleanup screen. An analysis pass fills Items with one row per entry,
 * the user picks entries, and CleanSelectedAsync sends their ids to the cleanup service. It then
 * re-runs the analysis so the list shows the registry as it is afterwards. IsBusy gates both long
 * operations, and its setter re-evaluates every command and the selection summary. Each row calls
 * back into the parent when its checkbox changes, which keeps SelectedCount, CanClean and the
 * admin flag in step with the list.
 */
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Cleanup;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Security;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiWinMa.App.ViewModels;

public sealed class RegistryCleanupViewModel : ObservableObject
{
    private readonly IRegistryCleanupService _service;
    private readonly IPrivilegeService _privileges;
    private readonly IAppLogger _logger;

    private bool _isBusy;
    private int _selectedCount;
    private int _greenCount;
    private int _orangeCount;
    private bool _requiresAdministratorForSelection;
    private bool _canClean;
    private string _statusText = "Noch nicht analysiert.";

    public RegistryCleanupViewModel(
        IRegistryCleanupService service,
        IPrivilegeService privileges,
        IAppLogger logger)
    {
        _service = service;
        _privileges = privileges;
        _logger = logger;

        Items = new ObservableCollection<RegistryCleanupItemViewModel>();

        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy);
        // The type is fully qualified because this namespace declares its own RelayCommand, which
        // the compiler would otherwise pick over the imported toolkit type.
        SelectRecommendedCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectRecommended, () => !IsBusy && Items.Count > 0);
        SelectAllGreenCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectAllGreen, () => !IsBusy && Items.Count > 0);
        ClearSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearSelection, () => !IsBusy && Items.Count > 0);
    }

    public ObservableCollection<RegistryCleanupItemViewModel> Items { get; }
    public IAsyncRelayCommand AnalyzeCommand { get; }
    public IRelayCommand SelectRecommendedCommand { get; }
    public IRelayCommand SelectAllGreenCommand { get; }
    public IRelayCommand ClearSelectionCommand { get; }

    /// <summary>
    /// This is read from the privilege service on each access, and no change notification is raised
    /// for it here.
    /// </summary>
    public bool IsAdministrator => _privileges.IsAdministrator;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // This runs only on an actual change. Recomputing the summary turns CanClean off while
            // an operation runs and back on afterwards if a selection remains.
            if (SetProperty(ref _isBusy, value))
            {
                AnalyzeCommand.NotifyCanExecuteChanged();
                SelectRecommendedCommand.NotifyCanExecuteChanged();
                SelectAllGreenCommand.NotifyCanExecuteChanged();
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

    public int SelectedCount
    {
        get => _selectedCount;
        private set => SetProperty(ref _selectedCount, value);
    }

    public int GreenCount
    {
        get => _greenCount;
        private set => SetProperty(ref _greenCount, value);
    }

    public int OrangeCount
    {
        get => _orangeCount;
        private set => SetProperty(ref _orangeCount, value);
    }

    public string SelectionText => $"Ausgewählt: {SelectedCount} Eintrag/Einträge";

    public bool CanClean
    {
        get => _canClean;
        private set => SetProperty(ref _canClean, value);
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

    public async Task<RegistryCleanupExecutionResult?> CleanSelectedAsync()
    {
        // Returns null without doing anything when busy or when nothing is selected, so callers
        // must treat null as not started.
        if (IsBusy || !CanClean)
        {
            return null;
        }

        var selectedIds = Items
            .Where(x => x.IsSelected)
            .Select(x => x.Id)
            .ToArray();

        if (selectedIds.Length == 0)
        {
            return null;
        }

        // Setting IsBusy first disables every command and forces CanClean to false, so a second
        // click cannot start an overlapping cleanup.
        IsBusy = true;
        StatusText = "Sicherheitsprüfung läuft. Die Registry wird unmittelbar vor dem Löschen erneut analysiert und gesichert...";

        try
        {
            var result = await _service.CleanAsync(selectedIds);

            // With 3 removed, 1 skipped, 0 failed and a backup path, the status reads '<message>
            // Entfernt: 3 · Übersprungen: 1 · Fehler: 0 · Sicherung: <path>'.
            var backupText = string.IsNullOrWhiteSpace(result.BackupPath)
                ? string.Empty
                : " · Sicherung: " + result.BackupPath;

            StatusText =
                $"{result.Result.Message} " +
                $"Entfernt: {result.RemovedCount} · " +
                $"Übersprungen: {result.SkippedCount} · " +
                $"Fehler: {result.FailedCount}" +
                backupText;

            // The list is re-analysed so that removed entries disappear, and the cleanup summary
            // is kept as a prefix. An exception here also lands in the catch below, even after the
            // cleanup itself has finished.
            await LoadAnalysisAsync(StatusText);
            return result;
        }
        catch (Exception ex)
        {
            // The exception is logged and turned into a failure result counting one failure, so
            // the caller receives a result instead of an exception.
            _logger.Error("Registry-Bereinigung in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Registry-Bereinigung fehlgeschlagen: " + ex.Message;

            return new RegistryCleanupExecutionResult(
                MiWinMa.Core.Results.OperationResult.Fail(
                    "Registry-Bereinigung fehlgeschlagen.",
                    ex.Message,
                    false),
                0,
                0,
                1,
                null);
        }
        finally
        {
            // This re-enables the commands and recomputes CanClean against whatever list the
            // analysis left behind.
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
        StatusText = "Registry wird auf eindeutig verwaiste Einträge geprüft. Es wird nichts verändert...";

        try
        {
            await LoadAnalysisAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Registry-Cleanup-Analyse in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Items is cleared before the success check, so a failed analysis leaves an empty list and
    /// zero counts. The optional prefix chains an earlier message, for example '&lt;summary&gt; |
    /// Neu analysiert: 2 Kandidat(en) gefunden · Grün: 1 · Orange: 1 · 0.8 s'.
    /// </summary>
    private async Task LoadAnalysisAsync(string? prefix = null)
    {
        var analysis = await _service.AnalyzeAsync();

        Items.Clear();

        if (!analysis.Success)
        {
            StatusText = "Analyse fehlgeschlagen: " + analysis.Error;
            GreenCount = 0;
            OrangeCount = 0;
            RefreshSelectionSummary();
            return;
        }

        foreach (var item in analysis.Items)
        {
            Items.Add(new RegistryCleanupItemViewModel(item, OnItemSelectionChanged));
        }

        GreenCount = analysis.GreenCount;
        OrangeCount = analysis.OrangeCount;

        var newStatus = analysis.Items.Count == 0
            ? $"Keine eindeutig verwaisten Registry-Einträge gefunden · {analysis.Duration.TotalSeconds:0.0} s"
            : $"{analysis.Items.Count} Kandidat(en) gefunden · Grün: {GreenCount} · Orange: {OrangeCount} · {analysis.Duration.TotalSeconds:0.0} s";

        StatusText = string.IsNullOrWhiteSpace(prefix)
            ? newStatus
            : prefix + " | Neu analysiert: " + newStatus;

        RefreshSelectionSummary();
        // The selection commands depend on Items.Count, and filling the collection does not
        // re-evaluate them, so they are notified explicitly.
        SelectRecommendedCommand.NotifyCanExecuteChanged();
        SelectAllGreenCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
    }

    private void OnItemSelectionChanged()
    {
        RefreshSelectionSummary();
    }

    /// <summary>
    /// Two checked entries, one of them needing administrator rights, give SelectedCount 2 and
    /// RequiresAdministratorForSelection true. CanClean also requires the view model to be idle.
    /// </summary>
    private void RefreshSelectionSummary()
    {
        SelectedCount = Items.Count(x => x.IsSelected);
        Raise(nameof(SelectionText));

        RequiresAdministratorForSelection = Items.Any(x => x.IsSelected && x.RequiresAdministrator);

        CanClean = !IsBusy && SelectedCount > 0;
    }

    /// <summary>
    /// Each changed row already triggers a refresh through its callback. The final call also covers
    /// the case where no row changed.
    /// </summary>
    private void SelectRecommended()
    {
        foreach (var item in Items)
        {
            item.IsSelected = item.DefaultSelected;
        }

        RefreshSelectionSummary();
    }

    private void SelectAllGreen()
    {
        foreach (var item in Items)
        {
            // This deselects everything that is not green, including orange entries that were
            // checked before.
            item.IsSelected = item.Risk == RiskLevel.Green;
        }

        RefreshSelectionSummary();
    }

    private void ClearSelection()
    {
        foreach (var item in Items)
        {
            item.IsSelected = false;
        }

        RefreshSelectionSummary();
    }
}

/// <summary>
/// Wraps one analysed registry entry as a read-only row whose only mutable state is its checkbox,
/// which it reports to the parent through the callback.
/// </summary>
public sealed class RegistryCleanupItemViewModel : ObservableObject
{
    private readonly Action _selectionChanged;

    private bool _isSelected;

    public RegistryCleanupItemViewModel(
        RegistryCleanupItem item,
        Action selectionChanged)
    {
        _selectionChanged = selectionChanged;

        Id = item.Id;
        Name = item.Name;
        Category = item.Category;
        Location = item.Location;
        Reason = item.Reason;
        Risk = item.Risk;
        RequiresAdministrator = item.RequiresAdministrator;
        DefaultSelected = item.DefaultSelected;
        Kind = item.Kind;
        DisplayValue = item.DisplayValue ?? string.Empty;

        // The field is set directly so that building the row does not call back into the parent
        // while the list is still being filled.
        _isSelected = item.DefaultSelected;
    }

    public string Id { get; }
    public string Name { get; }
    public string Category { get; }
    public string Location { get; }
    public string Reason { get; }
    public RiskLevel Risk { get; }
    public bool RequiresAdministrator { get; }
    public bool DefaultSelected { get; }
    public RegistryCleanupKind Kind { get; }
    public string DisplayValue { get; }

    /// <summary>
    /// Any risk value other than the three named levels is shown as protected.
    /// </summary>
    public string RiskText => Risk switch
    {
        RiskLevel.Green => "Grün – sicher",
        RiskLevel.Orange => "Orange – prüfen",
        RiskLevel.Red => "Rot – gesperrt",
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
            // The parent is notified only on a real change, so assigning the same value again
            // causes no refresh.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged();
            }
        }
    }
}
