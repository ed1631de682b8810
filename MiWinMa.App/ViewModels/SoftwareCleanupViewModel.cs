/*
 * Shows the temp and cache areas from ICleanupService as selectable items and deletes the chosen
 * ones. Each item gets RefreshSelectionSummary as a callback, so every tick updates the selection
 * text with its byte sum, the administrator hint and CanClean. IsBusy is the shared guard: its
 * setter re-evaluates all three commands and the summary. After a cleanup the areas are analysed
 * again, the cleanup summary is kept in front of the new status, and the new items start with
 * their default selection.
 */
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Cleanup;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// The software-cache section of the cleanup page. CanClean and the selection texts are derived
/// from Items through RefreshSelectionSummary.
/// </summary>
public sealed class SoftwareCleanupViewModel : ObservableObject
{
    private readonly ICleanupService _service;
    private readonly IPrivilegeService _privileges;
    private readonly IAppLogger _logger;

    private bool _isBusy;
    private bool _canClean;
    private bool _requiresAdministratorForSelection;
    private string _statusText = "Noch nicht analysiert.";
    private string _selectionText = "Ausgewählt: 0 Bereich(e)";

    public SoftwareCleanupViewModel(ICleanupService service, IPrivilegeService privileges, IAppLogger logger)
    {
        _service = service;
        _privileges = privileges;
        _logger = logger;

        Items = new ObservableCollection<SoftwareCleanupItemViewModel>();
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy);
        // Named in full: this namespace declares its own RelayCommand.
        SelectRecommendedCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Select(x => x.DefaultSelected), () => !IsBusy && Items.Count > 0);
        // Reuses Select with a predicate that is always false.
        ClearSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Select(_ => false), () => !IsBusy && Items.Count > 0);
    }

    public ObservableCollection<SoftwareCleanupItemViewModel> Items { get; }
    public IAsyncRelayCommand AnalyzeCommand { get; }
    public IRelayCommand SelectRecommendedCommand { get; }
    public IRelayCommand ClearSelectionCommand { get; }

    public bool IsAdministrator => _privileges.IsAdministrator;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanClean depends on IsBusy, so the summary is recomputed whenever the busy state
            // flips.
            if (SetProperty(ref _isBusy, value))
            {
                AnalyzeCommand.NotifyCanExecuteChanged();
                SelectRecommendedCommand.NotifyCanExecuteChanged();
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

    public string SelectionText
    {
        get => _selectionText;
        private set => SetProperty(ref _selectionText, value);
    }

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

    public bool TryRestartElevated() => _privileges.RestartElevated(null);

    /// <summary>
    /// Returns null when nothing ran; otherwise the service result, or a failure if the call threw.
    /// </summary>
    public async Task<SoftwareCleanupExecutionResult?> CleanSelectedAsync()
    {
        // Every selected item is sent; unlike the apps section there is no per-item removable flag
        // to filter on.
        var selectedIds = Items.Where(x => x.IsSelected).Select(x => x.Id).ToArray();

        if (IsBusy || !CanClean || selectedIds.Length == 0)
        {
            return null;
        }

        IsBusy = true;
        StatusText = "Die ausgewählten Bereiche werden unmittelbar vor dem Löschen erneut analysiert und bereinigt...";

        try
        {
            // The service scans the areas again and deletes only what it finds then, so the sizes
            // shown earlier can differ from FreedBytes.
            var result = await _service.CleanAsync(selectedIds);
            StatusText = $"{result.Result.Message} Freigegeben: {SoftwareCleanupItemViewModel.FormatBytes(result.FreedBytes)}";
            // The cleanup summary becomes the prefix, so the status reads "summary | Neu
            // analysiert: new counts".
            await LoadAnalysisAsync(StatusText);
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Software-Bereinigung in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Software-Bereinigung fehlgeschlagen: " + ex.Message;
            // Exceptions become a failure result with zero counts, so the caller gets a result
            // whenever work started.
            return new SoftwareCleanupExecutionResult(OperationResult.Fail("Software-Bereinigung fehlgeschlagen.", ex.Message), 0, 0, 0);
        }
        finally
        {
            // Set after the reload, so CanClean is recomputed against the new items and their
            // default selection.
            IsBusy = false;
        }
    }

    private async Task AnalyzeAsync()
    {
        IsBusy = true;
        StatusText = "Temp- und Cache-Bereiche werden analysiert. Es wird nichts verändert...";

        try
        {
            await LoadAnalysisAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Software-Cache-Analyse in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces Items with a fresh analysis; a prefix keeps the preceding status in front.
    /// </summary>
    private async Task LoadAnalysisAsync(string? prefix = null)
    {
        // Awaited before Items is cleared, so an analysis that throws leaves the previous list in
        // place.
        var analysis = await _service.AnalyzeAsync();
        Items.Clear();

        foreach (var target in analysis.Targets)
        {
            // The item takes its initial selection from the target without calling back, so the
            // summary is refreshed once after the loop instead.
            Items.Add(new SoftwareCleanupItemViewModel(target, RefreshSelectionSummary));
        }

        var newStatus = analysis.Success
            ? $"{Items.Count} Bereich(e) · {analysis.TotalEntries:N0} Datei(en) · {SoftwareCleanupItemViewModel.FormatBytes(analysis.TotalBytes)} · {analysis.Duration.TotalSeconds:0.0} s"
            : "Analyse fehlgeschlagen: " + analysis.Error;
        // With no prefix only the new counts are shown; a failed analysis shows just its error.
        StatusText = string.IsNullOrWhiteSpace(prefix) ? newStatus : prefix + " | Neu analysiert: " + newStatus;

        RefreshSelectionSummary();
        SelectRecommendedCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
    }

    private void Select(Func<SoftwareCleanupItemViewModel, bool> selected)
    {
        foreach (var item in Items)
        {
            // Each assignment goes through IsSelected, so only items whose state actually changes
            // call RefreshSelectionSummary.
            item.IsSelected = selected(item);
        }
    }

    private void RefreshSelectionSummary()
    {
        var selected = Items.Where(x => x.IsSelected).ToArray();
        // Sums the estimated bytes of the selected items, e.g. two areas of 1024 and 512 bytes
        // show 2 Bereich(e) and 1,5 KB in a German culture.
        SelectionText = $"Ausgewählt: {selected.Length} Bereich(e) · {SoftwareCleanupItemViewModel.FormatBytes(selected.Sum(x => x.EstimatedBytes))}";
        RequiresAdministratorForSelection = selected.Any(x => x.RequiresAdministrator);
        CanClean = !IsBusy && selected.Length > 0;
    }
}

/// <summary>
/// Wraps one SoftwareCleanupTarget; only IsSelected changes after construction, and each change is
/// reported to the owner.
/// </summary>
public sealed class SoftwareCleanupItemViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    private bool _isSelected;

    public SoftwareCleanupItemViewModel(SoftwareCleanupTarget target, Action selectionChanged)
    {
        _selectionChanged = selectionChanged;
        Id = target.Id;
        Name = target.Name;
        Category = target.Category;
        Description = target.Description;
        Risk = target.Risk;
        RequiresAdministrator = target.RequiresAdministrator;
        DefaultSelected = target.DefaultSelected;
        EstimatedBytes = target.EstimatedBytes;
        EntryCount = target.EntryCount;
        // Written to the field, not the property, so construction does not call back into an owner
        // whose list is still being filled.
        _isSelected = target.DefaultSelected;
    }

    public string Id { get; }
    public string Name { get; }
    public string Category { get; }
    public string Description { get; }
    public RiskLevel Risk { get; }
    public bool RequiresAdministrator { get; }
    public int EntryCount { get; }
    internal bool DefaultSelected { get; }
    internal long EstimatedBytes { get; }

    public string RiskText => Risk switch
    {
        RiskLevel.Green => "Grün – sicher",
        RiskLevel.Orange => "Orange – prüfen",
        RiskLevel.Red => "Rot – gesperrt",
        _ => "Geschützt"
    };

    public string SizeText => FormatBytes(EstimatedBytes);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged();
            }
        }
    }

    /// <summary>
    /// 1024-based units, e.g. 1536 gives "1,5 KB" in a German culture.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Negative sizes are clamped to 0, and BitOperations.Log2 of 0 is 0, so 0 shows as "0 B".
        var value = Math.Max(0, bytes);
        // Every 10 bits is one unit step: 1023 has Log2 9 and stays in bytes, 5 GB has Log2 32 and
        // gives GB, and 2^50 bytes has Log2 50 but is capped at TB, showing 1024 TB.
        var index = Math.Min(units.Length - 1, System.Numerics.BitOperations.Log2((ulong)value) / 10);
        // Bytes are shown as a whole number; larger units get at most two decimals.
        return index == 0 ? $"{value} B" : $"{value / Math.Pow(1024, index):0.##} {units[index]}";
    }
}
