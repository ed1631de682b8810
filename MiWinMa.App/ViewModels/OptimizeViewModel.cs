/*
 * Drives three reversible optimizations from a WPF view: disabling startup entries, disabling
 * optional Windows features (the "Tiny" list), and applying or restoring power and display
 * profiles, all through the injected optimization service. Each user action passes through one
 * busy gate, IsBusy, which every command's CanExecute checks; while it is set, no second operation
 * can start. Load methods rebuild the observable collections from fresh service results and wrap
 * each model in a selectable item that calls back into this view model whenever its selection
 * changes. Disable and restore actions show the service result, set the status text and then
 * reload the affected data. SelectableStartupItem at the end of the file is the wrapper for
 * startup entries and refuses to select protected ones.
 */
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Core.Logging;
using MiWinMa.Optimize;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.ObjectModel;

namespace MiWinMa.App.ViewModels;

public sealed class OptimizeViewModel : SectionViewModel
{
    /// <summary>
    /// Source of every analysis and every change; the collections and availability flags here only
    /// mirror what it returns.
    /// </summary>
    private readonly IOptimizationService _optimization;
    private readonly IAppLogger _logger;

    /// <summary>
    /// Shared by AnalyzeAllAsync and RunBusyAsync as the only guard against overlapping operations.
    /// </summary>
    private bool _isBusy;
    private bool _hasLoaded;
    private bool _isProgressIndeterminate;
    private bool _standardProfileAvailable;
    private bool _performanceProfileAvailable;
    private bool _offlineProfileAvailable;
    /// <summary>
    /// EndWaiting puts the phase back to this value, but only when it still shows the waiting
    /// phase.
    /// </summary>
    private string _phaseText = "Bereit";
    private string _statusText = "Noch keine Optimierungsanalyse ausgeführt.";
    private string _startupSelectionText = "0 ausgewählt";
    private string _tinySelectionText = "0 ausgewählt";
    private string _profileStatusText = "Energieprofil noch nicht analysiert.";

    public OptimizeViewModel(
        IOptimizationService optimization,
        IAppLogger logger) : base(
        "Optimieren / Tiny",
        "Reversible Autostart-, Windows-Komponenten- und Leistungsoptimierung ohne Eingriffe in Treiber oder Sicherheitsfunktionen.")
    {
        _optimization = optimization;
        _logger = logger;

        // Every CanExecute lambda reads live state, so the commands have to be told about changes
        // explicitly; IsBusy, the load methods and the selection callbacks each do this.
        AnalyzeAllCommand = new AsyncRelayCommand(async () => await AnalyzeAllAsync(), () => !IsBusy);
        AnalyzeStartupCommand = new AsyncRelayCommand(async () => await AnalyzeStartupAsync(), () => !IsBusy);
        // Synchronous commands are used here because they only flip in-memory flags; they stay
        // disabled until a startup list exists.
        SelectRecommendedStartupCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectRecommendedStartup, () => !IsBusy && StartupItems.Count > 0);
        ClearStartupSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearStartupSelection, () => !IsBusy && StartupItems.Count > 0);
        // Enabled only when at least one unprotected entry is selected; UpdateStartupSelection
        // refreshes it on every selection change.
        DisableStartupCommand = new AsyncRelayCommand(async () => await DisableStartupAsync(), () => !IsBusy && StartupItems.Any(x => x.IsSelected && !x.Protected));
        // Restore does not depend on loaded data, so only the busy gate limits it.
        RestoreStartupCommand = new AsyncRelayCommand(async () => await RestoreStartupAsync(), () => !IsBusy);

        AnalyzeTinyCommand = new AsyncRelayCommand(async () => await AnalyzeTinyAsync(), () => !IsBusy);
        ClearTinySelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearTinySelection, () => !IsBusy && TinyItems.Count > 0);
        DisableTinyCommand = new AsyncRelayCommand(async () => await DisableTinyAsync(), () => !IsBusy && TinyItems.Any(x => x.IsSelected));
        RestoreTinyCommand = new AsyncRelayCommand(async () => await RestoreTinyAsync(), () => !IsBusy);

        AnalyzeProfilesCommand = new AsyncRelayCommand(async () => await AnalyzeProfilesAsync(), () => !IsBusy);
        // The availability flags start false, so the three apply commands stay disabled until
        // LoadProfilesAsync has run at least once.
        ApplyStandardProfileCommand = new AsyncRelayCommand(async () => await ApplyProfileAsync(OptimizationProfileKind.Standard), () => !IsBusy && StandardProfileAvailable);
        ApplyPerformanceProfileCommand = new AsyncRelayCommand(async () => await ApplyProfileAsync(OptimizationProfileKind.Performance), () => !IsBusy && PerformanceProfileAvailable);
        ApplyOfflineProfileCommand = new AsyncRelayCommand(async () => await ApplyProfileAsync(OptimizationProfileKind.OfflineWork), () => !IsBusy && OfflineProfileAvailable);
        RestoreProfileCommand = new AsyncRelayCommand(async () => await RestoreProfileAsync(), () => !IsBusy);
    }

    /// <summary>
    /// Cleared and refilled on each load with new wrappers, so any selection is lost after a
    /// reload.
    /// </summary>
    public ObservableCollection<SelectableStartupItem> StartupItems { get; } = new();

    public ObservableCollection<SelectableFeatureItem> TinyItems { get; } = new();

    public ObservableCollection<OptimizationProfileInfo> Profiles { get; } = new();

    public IAsyncRelayCommand AnalyzeAllCommand { get; }
    public IAsyncRelayCommand AnalyzeStartupCommand { get; }
    public IRelayCommand SelectRecommendedStartupCommand { get; }
    public IRelayCommand ClearStartupSelectionCommand { get; }
    public IAsyncRelayCommand DisableStartupCommand { get; }
    public IAsyncRelayCommand RestoreStartupCommand { get; }

    public IAsyncRelayCommand AnalyzeTinyCommand { get; }
    public IRelayCommand ClearTinySelectionCommand { get; }
    public IAsyncRelayCommand DisableTinyCommand { get; }
    public IAsyncRelayCommand RestoreTinyCommand { get; }

    public IAsyncRelayCommand AnalyzeProfilesCommand { get; }
    public IAsyncRelayCommand ApplyStandardProfileCommand { get; }
    public IAsyncRelayCommand ApplyPerformanceProfileCommand { get; }
    public IAsyncRelayCommand ApplyOfflineProfileCommand { get; }
    public IAsyncRelayCommand RestoreProfileCommand { get; }

    /// <summary>
    /// Set only after AnalyzeAllAsync finishes all three loads without an exception; nothing here
    /// ever resets it.
    /// </summary>
    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty reports true only on a real change, so command state is refreshed once
            // per busy transition, not on redundant sets.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommandState();
            }
        }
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

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    public string StartupSelectionText
    {
        get => _startupSelectionText;
        private set => SetProperty(ref _startupSelectionText, value);
    }

    public string TinySelectionText
    {
        get => _tinySelectionText;
        private set => SetProperty(ref _tinySelectionText, value);
    }

    public string ProfileStatusText
    {
        get => _profileStatusText;
        private set => SetProperty(ref _profileStatusText, value);
    }

    public bool StandardProfileAvailable
    {
        get => _standardProfileAvailable;
        private set
        {
            // Each availability setter refreshes only its own apply command; NotifyCommandState
            // covers the rest.
            if (SetProperty(ref _standardProfileAvailable, value))
            {
                ApplyStandardProfileCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool PerformanceProfileAvailable
    {
        get => _performanceProfileAvailable;
        private set
        {
            if (SetProperty(ref _performanceProfileAvailable, value))
            {
                ApplyPerformanceProfileCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool OfflineProfileAvailable
    {
        get => _offlineProfileAvailable;
        private set
        {
            if (SetProperty(ref _offlineProfileAvailable, value))
            {
                ApplyOfflineProfileCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Has its own copy of the busy gate instead of using RunBusyAsync, so it can run three loads
    /// in one busy period and report a combined summary.
    /// </summary>
    private async Task AnalyzeAllAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        SetWaiting("Bitte warten", "MiWinMa analysiert Autostarts, optionale Windows-Komponenten und Energieprofile …");
        // Gives the dispatcher a chance to render the waiting state and the disabled commands
        // before the service calls begin.
        await Task.Yield();

        try
        {
            // The loads run one after another; if one throws, the remaining loads are skipped and
            // HasLoaded stays false.
            await LoadStartupAsync();
            await LoadTinyAsync();
            await LoadProfilesAsync();

            HasLoaded = true;
            PhaseText = "Analyse abgeschlossen";
            // For example, 12 startup entries and 3 active features give "12 Autostarts · 3
            // bekannte aktive Tiny-Komponenten · Energieprofil analysiert."
            StatusText = $"{StartupItems.Count} Autostarts · {TinyItems.Count} bekannte aktive Tiny-Komponenten · Energieprofil analysiert.";
        }
        catch (Exception ex)
        {
            HandleError("Optimierungsanalyse fehlgeschlagen.", ex);
        }
        finally
        {
            EndWaiting();
        }
    }

    private async Task AnalyzeStartupAsync()
    {
        await RunBusyAsync("Bitte warten", "Autostarts und fremde Anmelde-/Startaufgaben werden analysiert …", async () =>
        {
            await LoadStartupAsync();
            StatusText = $"{StartupItems.Count} Autostart-Einträge gefunden. Unbekannte Einträge werden nicht automatisch ausgewählt.";
        });
    }

    /// <summary>
    /// Manages no busy state itself; every caller wraps it in a busy period.
    /// </summary>
    private async Task LoadStartupAsync()
    {
        var items = await _optimization.AnalyzeStartupAsync();
        StartupItems.Clear();
        foreach (var item in items)
        {
            // Each wrapper receives UpdateStartupSelection as its callback, so ticking a box in
            // the view updates the count and the disable command.
            StartupItems.Add(new SelectableStartupItem(item, UpdateStartupSelection));
        }

        // Recounts the selection after the rebuild, then refreshes every command, because the item
        // count changed and the select and clear commands depend on it.
        UpdateStartupSelection();
        NotifyCommandState();
    }

    private void SelectRecommendedStartup()
    {
        foreach (var item in StartupItems)
        {
            // Overwrites every item, so entries that were selected but are not recommended get
            // deselected. Each real change already fires the callback; the call after the loop
            // keeps the text right even when nothing changed.
            item.IsSelected = item.Recommended && !item.Protected;
        }

        UpdateStartupSelection();
    }

    private void ClearStartupSelection()
    {
        foreach (var item in StartupItems)
        {
            item.IsSelected = false;
        }

        UpdateStartupSelection();
    }

    private async Task DisableStartupAsync()
    {
        // Protected entries are filtered again, even though the IsSelected setter already refuses
        // them.
        var selected = StartupItems
            .Where(x => x.IsSelected && !x.Protected)
            .Select(x => x.Model)
            .ToArray();

        if (selected.Length == 0)
        {
            return;
        }

        // The confirmation runs before the busy gate; declining leaves the status and phase
        // untouched.
        var confirm = MessageBox.Show(
            $"{selected.Length} Autostart-Einträge deaktivieren?\n\nDie Programme werden nicht deinstalliert. MiWinMa sichert jeden Eintrag vorher und kann die letzte Änderung rückgängig machen.",
            "MiWinMa – Autostart optimieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await RunBusyAsync("Bitte warten", $"{selected.Length} Autostart-Einträge werden gesichert und deaktiviert …", async () =>
        {
            var result = await _optimization.DisableStartupAsync(selected);
            ShowResult(result, "MiWinMa – Autostart");
            StatusText = BuildResultText(result);
            // The list is reloaded only on success; after a failure the entries and their
            // selection stay as they were.
            if (result.IsSuccess)
            {
                await LoadStartupAsync();
            }
        });
    }

    private async Task RestoreStartupAsync()
    {
        await RunBusyAsync("Bitte warten", "Die letzte Autostart-Änderung wird wiederhergestellt …", async () =>
        {
            var result = await _optimization.RestoreLastStartupAsync();
            ShowResult(result, "MiWinMa – Autostart zurücksetzen");
            StatusText = BuildResultText(result);
            if (result.IsSuccess)
            {
                await LoadStartupAsync();
            }
        });
    }

    private async Task AnalyzeTinyAsync()
    {
        await RunBusyAsync("Bitte warten", "Aktive optionale Windows-Komponenten werden geprüft …", async () =>
        {
            await LoadTinyAsync();
            // An empty result gets its own message instead of "0 … gefunden".
            StatusText = TinyItems.Count == 0
                ? "Keine der bekannten optionalen Tiny-Komponenten ist derzeit aktiv."
                : $"{TinyItems.Count} bekannte aktive optionale Komponenten gefunden. Keine davon wird automatisch ausgewählt.";
        });
    }

    private async Task LoadTinyAsync()
    {
        var items = await _optimization.AnalyzeOptionalFeaturesAsync();
        TinyItems.Clear();
        foreach (var item in items)
        {
            TinyItems.Add(new SelectableFeatureItem(item, UpdateTinySelection));
        }

        UpdateTinySelection();
        NotifyCommandState();
    }

    private void ClearTinySelection()
    {
        foreach (var item in TinyItems)
        {
            item.IsSelected = false;
        }

        UpdateTinySelection();
    }

    private async Task DisableTinyAsync()
    {
        var selected = TinyItems
            .Where(x => x.IsSelected)
            .Select(x => x.Model)
            .ToArray();

        if (selected.Length == 0)
        {
            return;
        }

        // The dialog lists at most ten names. With 13 selected, the first ten appear, followed by
        // "• … und 3 weitere".
        var names = string.Join("\n", selected.Take(10).Select(x => "• " + x.DisplayName));
        if (selected.Length > 10)
        {
            names += $"\n• … und {selected.Length - 10} weitere";
        }

        var confirm = MessageBox.Show(
            "Diese Windows-Komponenten deaktivieren?\n\n" + names + "\n\nMiWinMa verwendet DISM ohne /Remove: die Komponenten werden nur deaktiviert und können wieder aktiviert werden.",
            "MiWinMa – Tiny",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The selected models were captured before the dialog, so selection changes made while it
        // is open do not affect what gets disabled.
        await RunBusyAsync("Bitte warten", "Windows-Komponenten werden gesichert und kontrolliert deaktiviert …", async () =>
        {
            var result = await _optimization.DisableOptionalFeaturesAsync(selected);
            ShowResult(result, "MiWinMa – Tiny");
            StatusText = BuildResultText(result);
            if (result.IsSuccess)
            {
                await LoadTinyAsync();
            }
        });
    }

    private async Task RestoreTinyAsync()
    {
        await RunBusyAsync("Bitte warten", "Die letzte Tiny-Änderung wird rückgängig gemacht …", async () =>
        {
            var result = await _optimization.RestoreLastTinyAsync();
            ShowResult(result, "MiWinMa – Tiny zurücksetzen");
            StatusText = BuildResultText(result);
            if (result.IsSuccess)
            {
                await LoadTinyAsync();
            }
        });
    }

    private async Task AnalyzeProfilesAsync()
    {
        await RunBusyAsync("Bitte warten", "Energieschemas und Profilverfügbarkeit werden geprüft …", async () =>
        {
            await LoadProfilesAsync();
            // Reuses the text that LoadProfilesAsync just built, which names the active power
            // scheme.
            StatusText = ProfileStatusText;
        });
    }

    private async Task LoadProfilesAsync()
    {
        var state = await _optimization.AnalyzeProfilesAsync();
        Profiles.Clear();
        foreach (var profile in state.Profiles)
        {
            Profiles.Add(profile);
        }

        // First throws if the service state lacks any of the three kinds; the caller's catch then
        // reports it as a failed operation.
        StandardProfileAvailable = state.Profiles.First(x => x.Kind == OptimizationProfileKind.Standard).Available;
        PerformanceProfileAvailable = state.Profiles.First(x => x.Kind == OptimizationProfileKind.Performance).Available;
        OfflineProfileAvailable = state.Profiles.First(x => x.Kind == OptimizationProfileKind.OfflineWork).Available;
        ProfileStatusText = "Aktives Windows-Energieschema: " + state.ActivePowerSchemeName;
    }

    private async Task ApplyProfileAsync(OptimizationProfileKind profile)
    {
        // Falls back to the enum name when Profiles has no entry for this kind, for example before
        // any profile analysis.
        var name = Profiles.FirstOrDefault(x => x.Kind == profile)?.Name ?? profile.ToString();

        await RunBusyAsync("Bitte warten", $"Profil '{name}' wird gesichert und angewendet …", async () =>
        {
            var result = await _optimization.ApplyProfileAsync(profile);
            ShowResult(result, "MiWinMa – Profil");
            StatusText = BuildResultText(result);
            // Unlike the startup and Tiny paths, profiles are reloaded whatever the result, so the
            // availability flags and the active scheme name show the state after a partial or
            // failed apply.
            await LoadProfilesAsync();
        });
    }

    private async Task RestoreProfileAsync()
    {
        await RunBusyAsync("Bitte warten", "Das vorherige Energie- und Darstellungsprofil wird wiederhergestellt …", async () =>
        {
            var result = await _optimization.RestoreLastProfileAsync();
            ShowResult(result, "MiWinMa – Profil zurücksetzen");
            StatusText = BuildResultText(result);
            await LoadProfilesAsync();
        });
    }

    /// <summary>
    /// Returns silently if an operation is already running. The error message is built by appending
    /// " fehlgeschlagen." to the waiting text.
    /// </summary>
    private async Task RunBusyAsync(string phase, string text, Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        SetWaiting(phase, text);
        // Same yield as in AnalyzeAllAsync, so the waiting state shows before the action starts.
        await Task.Yield();

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            HandleError(text + " fehlgeschlagen.", ex);
        }
        finally
        {
            // Runs after HandleError's modal dialog closes, so the commands stay disabled while
            // the error is on screen.
            EndWaiting();
        }
    }

    private void SetWaiting(string phase, string text)
    {
        PhaseText = phase;
        StatusText = text;
        IsProgressIndeterminate = true;
    }

    /// <summary>
    /// Clearing IsBusy fires NotifyCommandState through its setter, which re-enables the commands.
    /// </summary>
    private void EndWaiting()
    {
        IsProgressIndeterminate = false;
        IsBusy = false;

        // A phase set by the operation itself, such as "Fehler" or "Analyse abgeschlossen", is
        // kept; only the generic waiting phase goes back to "Bereit".
        if (PhaseText == "Bitte warten")
        {
            PhaseText = "Bereit";
        }
    }

    private void HandleError(string message, Exception ex)
    {
        // Logged under the "Optimize" category before the dialog blocks the UI thread.
        _logger.Error(message, ex, "Optimize");
        PhaseText = "Fehler";
        // The exception message is appended to the status, so it stays visible after the dialog is
        // closed.
        StatusText = message + " " + ex.Message;
        MessageBox.Show(StatusText, "MiWinMa – Optimieren", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// The callback every SelectableStartupItem calls after a real selection change.
    /// </summary>
    private void UpdateStartupSelection()
    {
        StartupSelectionText = $"{StartupItems.Count(x => x.IsSelected)} ausgewählt";
        // Without this, the disable button would not follow checkbox changes, because its
        // CanExecute reads the selection.
        DisableStartupCommand.NotifyCanExecuteChanged();
    }

    private void UpdateTinySelection()
    {
        TinySelectionText = $"{TinyItems.Count(x => x.IsSelected)} ausgewählt";
        DisableTinyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raised after busy transitions and list rebuilds, since several CanExecute lambdas also read
    /// collection counts.
    /// </summary>
    private void NotifyCommandState()
    {
        AnalyzeAllCommand.NotifyCanExecuteChanged();
        AnalyzeStartupCommand.NotifyCanExecuteChanged();
        SelectRecommendedStartupCommand.NotifyCanExecuteChanged();
        ClearStartupSelectionCommand.NotifyCanExecuteChanged();
        DisableStartupCommand.NotifyCanExecuteChanged();
        RestoreStartupCommand.NotifyCanExecuteChanged();
        AnalyzeTinyCommand.NotifyCanExecuteChanged();
        ClearTinySelectionCommand.NotifyCanExecuteChanged();
        DisableTinyCommand.NotifyCanExecuteChanged();
        RestoreTinyCommand.NotifyCanExecuteChanged();
        AnalyzeProfilesCommand.NotifyCanExecuteChanged();
        ApplyStandardProfileCommand.NotifyCanExecuteChanged();
        ApplyPerformanceProfileCommand.NotifyCanExecuteChanged();
        ApplyOfflineProfileCommand.NotifyCanExecuteChanged();
        RestoreProfileCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Details are appended only when they contain something other than whitespace; otherwise the
    /// message stands alone.
    /// </summary>
    private static string BuildResultText(MiWinMa.Core.Results.OperationResult result)
    {
        return string.IsNullOrWhiteSpace(result.Details)
            ? result.Message
            : result.Message + " " + result.Details;
    }

    private static void ShowResult(MiWinMa.Core.Results.OperationResult result, string title)
    {
        // A Skipped result shows no dialog; its message still reaches the status text through
        // BuildResultText at the call site.
        if (result.State == MiWinMa.Core.Results.OperationState.Skipped)
        {
            return;
        }

        // Warning and RequiresRestart get a warning icon; Success and any other state get
        // the information icon.
        var image = result.State switch
        {
            MiWinMa.Core.Results.OperationState.Failed => MessageBoxImage.Error,
            MiWinMa.Core.Results.OperationState.Warning => MessageBoxImage.Warning,
            MiWinMa.Core.Results.OperationState.RequiresRestart => MessageBoxImage.Warning,
            _ => MessageBoxImage.Information
        };

        MessageBox.Show(BuildResultText(result), title, MessageBoxButton.OK, image);
    }
}

/// <summary>
/// Wraps one startup model for display and binding; selection lives here, not in the model.
/// </summary>
public sealed class SelectableStartupItem : ObservableObject
{
    private readonly Action _selectionChanged;
    private bool _isSelected;

    public SelectableStartupItem(StartupOptimizationItem model, Action selectionChanged)
    {
        Model = model;
        _selectionChanged = selectionChanged;
    }

    public StartupOptimizationItem Model { get; }
    public string Name => Model.Name;
    public string Command => Model.Command;
    public string Location => Model.Location;
    public string Recommendation => Model.Recommendation;
    public bool Recommended => Model.Recommended;
    public bool Protected => Model.Protected;
    /// <summary>
    /// The view can bind enablement to this, and the IsSelected setter applies the same rule.
    /// </summary>
    public bool CanSelect => !Model.Protected;
    /// <summary>
    /// Risk levels not listed here fall back to the enum's own name.
    /// </summary>
    public string RiskText => Model.Risk switch
    {
        MiWinMa.Core.Security.RiskLevel.Green => "Grün",
        MiWinMa.Core.Security.RiskLevel.Orange => "Orange",
        MiWinMa.Core.Security.RiskLevel.Red => "Rot",
        MiWinMa.Core.Security.RiskLevel.Protected => "Geschützt",
        _ => Model.Risk.ToString()
    };

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting true on a protected entry stores false. For an entry already false this is
            // no change, so the callback does not fire.
            var normalized = CanSelect && value;
            if (SetProperty(ref _isSelected, normalized))
            {
                // Fires only on a real change, so repeated sets to the same value cause no
                // recount.
                _selectionChanged();
            }
        }
    }
}
