/*
 * Lists disconnected physical devices from IUnusedHardwareService as groups and removes every
 * group flagged safe in one call. The service's group objects go into Groups directly, with no
 * wrapper and no selection. SafeCount comes from the analysis, and CanRemoveSafe combines it with
 * IsBusy; both setters raise CanRemoveSafe because it is computed. After a removal the devices are
 * analysed again, and the removal message is kept in front of the new status.
 */
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Security;
using MiWinMa.Devices;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// Unused hardware section of the cleanup page: lists the physical devices that are no longer
/// present and removes every safe group at once.
/// </summary>
public sealed class UnusedHardwareViewModel : ObservableObject
{
    private readonly IUnusedHardwareService _service;
    private readonly IPrivilegeService _privileges;
    private readonly IAppLogger _logger;

    private bool _isBusy;
    private int _safeCount;
    private string _statusText = "Noch nicht analysiert.";

    public UnusedHardwareViewModel(
        IUnusedHardwareService service,
        IPrivilegeService privileges,
        IAppLogger logger)
    {
        _service = service;
        _privileges = privileges;
        _logger = logger;

        Groups = new ObservableCollection<UnusedHardwareGroup>();
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy);
    }

    public ObservableCollection<UnusedHardwareGroup> Groups { get; }
    public IAsyncRelayCommand AnalyzeCommand { get; }

    public bool IsAdministrator => _privileges.IsAdministrator;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                AnalyzeCommand.NotifyCanExecuteChanged();
                // CanRemoveSafe is computed, so it has to be raised by name whenever one of its
                // inputs changes.
                Raise(nameof(CanRemoveSafe));
            }
        }
    }

    public int SafeCount
    {
        get => _safeCount;
        private set
        {
            if (SetProperty(ref _safeCount, value))
            {
                Raise(nameof(CanRemoveSafe));
            }
        }
    }

    public bool CanRemoveSafe => SafeCount > 0 && !IsBusy;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool TryRestartElevated()
    {
        return _privileges.RestartElevated(null);
    }

    /// <summary>
    /// Sends every safe group of the last analysis; the service checks each one again.
    /// </summary>
    public async Task RemoveAllSafeAsync()
    {
        // Uses the groups of the last analysis; an empty list or a busy state returns before
        // anything changes.
        var groupIds = Groups.Where(x => x.CanSafeCleanup).Select(x => x.GroupId).ToArray();
        if (IsBusy || groupIds.Length == 0)
        {
            return;
        }

        IsBusy = true;
        StatusText = "Sicherheitsprüfung läuft. Nicht vorhandene Geräte werden unmittelbar vor dem Entfernen erneut analysiert...";

        try
        {
            var result = await _service.RemoveSafeGroupsAsync(groupIds);
            // The message is shown alone, or followed by the details when there are any.
            StatusText = string.IsNullOrWhiteSpace(result.Details)
                ? result.Message
                : result.Message + " " + result.Details;

            // Reloads so removed devices disappear; an exception here is caught below just like a
            // failed removal.
            await LoadAnalysisAsync(StatusText);
        }
        catch (Exception ex)
        {
            _logger.Error("Altgerätebereinigung in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Altgerätebereinigung fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            // Set after the reload, so CanRemoveSafe reflects the new SafeCount.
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
        StatusText = "Nicht vorhandene PnP-Geräte werden ermittelt. Es wird nichts verändert...";

        try
        {
            await LoadAnalysisAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Altgeräte-Analyse in der UI fehlgeschlagen.", ex, "UI");
            StatusText = "Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAnalysisAsync(string? prefix = null)
    {
        // Awaited before Groups is cleared, so an analysis that throws keeps the previous groups.
        var analysis = await _service.AnalyzeAsync();

        Groups.Clear();
        foreach (var group in analysis.Groups)
        {
            Groups.Add(group);
        }

        // Taken from the analysis count rather than counted from Groups.
        SafeCount = analysis.SafeGroupCount;

        // A failed analysis shows only its error; otherwise the group counts by colour and the
        // duration to one decimal.
        var newStatus = !analysis.Success
            ? "Analyse fehlgeschlagen: " + analysis.Error
            : $"{analysis.Groups.Count} Altgerät(e) mit {analysis.DisconnectedFunctionCount} Funktion(en) · " +
              $"Grün: {analysis.SafeGroupCount} · Orange: {analysis.ReviewGroupCount} · Rot: {analysis.ProtectedGroupCount} · " +
              $"{analysis.Duration.TotalSeconds:0.0} s";

        StatusText = string.IsNullOrWhiteSpace(prefix)
            ? newStatus
            : prefix + " | Neu analysiert: " + newStatus;
    }
}
