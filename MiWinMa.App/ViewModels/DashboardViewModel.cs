/*
 * Builds the start page: a fixed list of system facts read once at construction, plus a quick
 * clean of the green areas that ICleanupService offers. AnalyzeQuickCommand fills the summary
 * through LoadQuickAnalysisAsync, and QuickCanClean only turns true when that analysis found
 * entries. CleanQuickAsync is called from outside, runs the service's quick clean and then
 * analyses again, so the summary matches what is left. QuickIsBusy guards both paths.
 */
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Cleanup;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;
using MiWinMa.Core.System;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// The start page: system facts and the quick clean of green temp/cache areas.
/// </summary>
public sealed class DashboardViewModel : SectionViewModel
{
    private readonly ICleanupService _cleanup;
    private readonly IAppLogger _logger;

    private bool _quickIsBusy;
    private bool _quickCanClean;
    private string _quickSummaryText = "Noch nicht analysiert.";

    public DashboardViewModel(ICleanupService cleanup, ISystemInfoService systemInfo, IAppLogger logger)
        : base("Start", "Systemüberblick und sichere Quick-Bereinigung temporärer Dateien und Caches.")
    {
        _cleanup = cleanup;
        _logger = logger;
        AnalyzeQuickCommand = new AsyncRelayCommand(AnalyzeQuickAsync, () => !QuickIsBusy);

        // Read once; the facts do not refresh while the page exists.
        var system = systemInfo.Read();
        // A memory size of 0 is shown as unknown; any other size is formatted in 1024-based units
        // by the cleanup item's formatter.
        SystemFacts =
        [
            $"Windows: {system.ProductName} {system.DisplayVersion} (Build {system.Build})",
            $"Architektur: {system.Architecture}",
            $"Computername: {system.MachineName}",
            "Arbeitsspeicher: " + (system.InstalledMemoryBytes == 0
                ? "unbekannt"
                : SoftwareCleanupItemViewModel.FormatBytes((long)system.InstalledMemoryBytes))
        ];
    }

    public IReadOnlyList<string> SystemFacts { get; }

    public IAsyncRelayCommand AnalyzeQuickCommand { get; }

    public bool QuickIsBusy
    {
        get => _quickIsBusy;
        private set
        {
            if (SetProperty(ref _quickIsBusy, value))
            {
                AnalyzeQuickCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool QuickCanClean
    {
        get => _quickCanClean;
        private set => SetProperty(ref _quickCanClean, value);
    }

    public string QuickSummaryText
    {
        get => _quickSummaryText;
        private set => SetProperty(ref _quickSummaryText, value);
    }

    /// <summary>
    /// Returns null when nothing ran; the service analyses the green areas again before deleting.
    /// </summary>
    public async Task<SoftwareCleanupExecutionResult?> CleanQuickAsync()
    {
        if (QuickIsBusy || !QuickCanClean)
        {
            return null;
        }

        QuickIsBusy = true;
        // Cleared at once so a second click cannot start another run; it only becomes true again
        // through a reload that finds entries.
        QuickCanClean = false;

        try
        {
            var result = await _cleanup.CleanQuickAsync();
            // Refreshes the summary to what is left after deletion.
            await LoadQuickAnalysisAsync();
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Quick-Bereinigung in der UI fehlgeschlagen.", ex, "UI");
            // On failure QuickCanClean stays false until the next analysis, and the caller still
            // gets a failure result with zero counts.
            QuickSummaryText = "Quick-Bereinigung fehlgeschlagen: " + ex.Message;
            return new SoftwareCleanupExecutionResult(OperationResult.Fail("Quick-Bereinigung fehlgeschlagen.", ex.Message), 0, 0, 0);
        }
        finally
        {
            QuickIsBusy = false;
        }
    }

    private async Task AnalyzeQuickAsync()
    {
        QuickIsBusy = true;
        QuickCanClean = false;
        QuickSummaryText = "Grüne Temp- und Cache-Bereiche werden analysiert...";

        try
        {
            await LoadQuickAnalysisAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Quick-Analyse in der UI fehlgeschlagen.", ex, "UI");
            QuickSummaryText = "Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            QuickIsBusy = false;
        }
    }

    private async Task LoadQuickAnalysisAsync()
    {
        var analysis = await _cleanup.AnalyzeQuickAsync();
        // Counts only areas with at least one entry, e.g. three targets of which one is empty
        // report 2 Bereich(e).
        QuickSummaryText = analysis.Success
            ? $"{analysis.TotalEntries:N0} Datei(en) · {SoftwareCleanupItemViewModel.FormatBytes(analysis.TotalBytes)} in {analysis.Targets.Count(x => x.EntryCount > 0)} Bereich(en)"
            : "Analyse fehlgeschlagen: " + analysis.Error;
        // A failed or empty analysis keeps the quick clean disabled.
        QuickCanClean = analysis.Success && analysis.TotalEntries > 0;
    }
}
