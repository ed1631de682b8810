/*
 * Runs the repair page of an MVVM view model: it reads USB/PnP devices, network adapters and
 * Windows health through injected services, shows filtered lists and status text, and enables or
 * blocks each repair action. Four sections sit side by side. Each has its own busy flag, status
 * strings and Can… flags for the UI to bind to, and each busy change recomputes that section's
 * flags. The Windows repair and Windows Update sections also block each other. Action methods
 * share one sequence: check the Can flag, mark busy, call the service, show the formatted result,
 * log and convert exceptions, and clear busy in finally. USB actions and most network actions then
 * reload their inventory, so later decisions use fresh cached data.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Devices;
using MiWinMa.Repair;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// Administrator rights, read from the privilege service, gate every repair flag in all four
/// sections. Without them, only the USB and network scan commands stay usable, because those two
/// check nothing but their own busy flag.
/// </summary>
public sealed class RepairViewModel : SectionViewModel
{
    private readonly IUsbInventoryService _usbInventory;
    private readonly IUsbRepairService _usbRepair;
    private readonly IPrivilegeService _privileges;
    private readonly IAppLogger _logger;
    /// <summary>
    /// One busy flag covers the USB scan and every USB repair action. While it is true,
    /// UpdateUsbActionState forces every USB Can flag to false, so only one USB operation started
    /// from this view model runs at a time.
    /// </summary>
    private bool _isUsbScanning;
    private bool _showOnlyProblems;
    private bool _showOnlyDisconnected;
    private bool _showOnlySafeCleanup;
    private bool _canRemoveSelectedUsb;
    private bool _canReenumerateUsbBranch;
    private bool _canRestartSelectedUsb;
    private bool _canDeepReinstallSelectedUsb;
    private bool _canRebuildSelectedUsbHub;
    private bool _canResetSelectedUsbController;
    private UsbPhysicalDeviceGroup? _selectedUsbGroup;
    /// <summary>
    /// Flat list of every PnP function from the last successful scan. The parent walks and
    /// descendant searches below read only this cache, so every hierarchy decision reflects the
    /// scan result, not the live device tree.
    /// </summary>
    private readonly List<UsbDeviceInfo> _allUsbDevices = new();
    /// <summary>
    /// All physical groups built from _allUsbDevices before any filter. UsbGroups holds only the
    /// filtered subset, while the summary counts in LoadUsbInventoryAsync use this full list.
    /// </summary>
    private readonly List<UsbPhysicalDeviceGroup> _allUsbGroups = new();
    private string _usbSearchText = string.Empty;
    private string _usbStatusText = "Noch nicht analysiert.";
    private string _usbScanButtonText = "USB/PnP analysieren";
    private string _usbRemovalHint = "Nach der Analyse können grün markierte physische Altgeräte bereinigt werden.";
    private string _usbDeepRepairHint = "Markiere nach der Analyse ein physisches Gerät. MiWinMa zeigt dann die erlaubten Reparaturschritte.";
    private string _usbDeepRepair2Hint = "Deep Repair Stufe 2 entfernt die Geräteinstanz bzw. den Parent-Hub kontrolliert aus dem PnP-Baum und lässt Windows ihn neu aufbauen.";
    private string _usbDeepRepair3Hint = "Deep Repair Stufe 3 setzt den kompletten zuständigen USB-Hostcontroller-Zweig kontrolliert zurück. Alle Geräte an diesem Controller verschwinden dabei kurzzeitig.";
    private readonly INetworkRepairService _networkRepair;
    private bool _isNetworkBusy;
    private NetworkAdapterInfo? _selectedNetworkAdapter;
    private bool _canRepairNetworkCaches;
    private bool _canRenewSelectedDhcp;
    private bool _canResetWinsock;
    private string _networkStatusText = "Noch nicht analysiert.";
    private string _networkScanButtonText = "Netzwerk analysieren";
    private string _networkActionHint = "Nach der Analyse einen Adapter auswählen. Statische IP-Konfigurationen werden in Stufe 1 nicht verändert.";

    /// <summary>
    /// Bound adapter list. Each load replaces it in full, and the previous selection is then found
    /// again by adapter Id.
    /// </summary>
    public ObservableCollection<NetworkAdapterInfo> NetworkAdapters { get; } = new();

    private readonly IWindowsRepairService _windowsRepair;

    private bool _isWindowsRepairBusy;
    private double _windowsRepairProgress;
    private bool _isWindowsRepairProgressIndeterminate;
    private string _windowsRepairPhase = "Bereit";
    private string _windowsRepairStatusText = "Noch nicht geprüft.";
    private string _windowsHealthText = "Unbekannt";
    private string _windowsOutputText = "";
    private bool _canRunWindowsDiagnosis;
    private bool _canRunWindowsScanHealth;
    private bool _canRunWindowsRestoreHealth;
    private bool _canRunWindowsSfc;
    private bool _canCleanupWindowsComponentStore;
    private bool _canSelectWindowsRepairSource;
    private bool _canRestoreWindowsFromSource;
    private string _windowsRepairSourcePath = "Keine Quelle ausgewählt.";
    private string _windowsRepairSourceStatusText = "Noch keine ISO/WIM/ESD-Quelle geprüft.";
    /// <summary>
    /// Image index recommended by the last source analysis. It is null until an analysis succeeds
    /// and is cleared again when a new analysis starts or fails; restore-from-source needs a value
    /// here.
    /// </summary>
    private int? _windowsRepairSourceIndex;
    /// <summary>
    /// Last rollback diagnosis. CanStartWindowsRollback is true only while this report says
    /// Available and both Windows sections are idle.
    /// </summary>
    private WindowsRollbackReport? _windowsRollbackReport;
    /// <summary>
    /// Last in-place preflight result for the current source path. It is dropped whenever the path
    /// changes, so starting an in-place repair or a downgrade needs a fresh check of the same ISO.
    /// </summary>
    private WindowsInPlacePreflightReport? _windowsInPlaceReport;
    private bool _canCheckWindowsRollback;
    private bool _canStartWindowsRollback;
    private bool _canCheckWindowsInPlace;
    private bool _canStartWindowsInPlace;
    private bool _canStartWindowsDowngrade;
    private bool _isWindowsInPlaceCheckBusy;
    private string _windowsRollbackStatusText = "Noch nicht geprüft.";
    private string _windowsInPlaceStatusText = "Noch nicht geprüft. Für diese Stufe ist eine vollständige Windows-ISO erforderlich.";
    private string _windowsInPlaceModeText = "Unbekannt";
    private string _windowsInPlaceSupportText = "Supportstatus noch nicht geprüft.";

    private readonly IWindowsUpdateRepairService _windowsUpdateRepair;

    private bool _isWindowsUpdateBusy;
    private double _windowsUpdateProgress;
    private bool _isWindowsUpdateProgressIndeterminate;
    private string _windowsUpdatePhase = "Bereit";
    private string _windowsUpdateStatusText = "Noch nicht geprüft.";
    private string _windowsUpdateHealthText = "Unbekannt";
    private string _windowsUpdateOutputText = "";
    private bool _canDiagnoseWindowsUpdate;
    private bool _canRestartWindowsUpdateServices;
    private bool _canResetWindowsUpdateCache;

    public RepairViewModel(
        IUsbInventoryService usbInventory,
        IUsbRepairService usbRepair,
        INetworkRepairService networkRepair,
        IWindowsRepairService windowsRepair,
        IWindowsUpdateRepairService windowsUpdateRepair,
        IPrivilegeService privileges,
        IAppLogger logger)
        : base("Reparieren", "USB/PnP, Netzwerk, Drucker, Systemdateien sowie ISO- und Hardcore-Reparatur.")
    {
        _usbInventory = usbInventory;
        _usbRepair = usbRepair;
        _networkRepair = networkRepair;
        _windowsRepair = windowsRepair;
        _windowsUpdateRepair = windowsUpdateRepair;
        _privileges = privileges;
        _logger = logger;
        UsbGroups = new ObservableCollection<UsbPhysicalDeviceGroup>();
        // The scan command disables itself while any USB operation runs. The IsUsbScanning setter
        // notifies it on each change, because CanExecute is only re-queried when told to.
        ScanUsbCommand = new AsyncRelayCommand(
            ScanUsbAsync,
            () => !IsUsbScanning);
        // These calls must follow the service assignments. InitializeNetwork assigns
        // ScanNetworkCommand, which the IsNetworkBusy setter dereferences, and all three compute
        // their first Can flags from the privilege service.
        InitializeNetwork();
        InitializeWindowsRepair();
        InitializeWindowsUpdateRepair();
    }

    /// <summary>
    /// Filtered view of _allUsbGroups for the list to bind to. Only ApplyUsbFilter and a failed
    /// load change its contents.
    /// </summary>
    public ObservableCollection<UsbPhysicalDeviceGroup> UsbGroups { get; }

    public IAsyncRelayCommand ScanUsbCommand { get; }

    public bool IsUsbScanning
    {
        get => _isUsbScanning;
        private set
        {
            // SetProperty returns true only on an actual change, so the command and the action
            // flags are refreshed once per transition and not on repeated assignments of the same
            // value.
            if (SetProperty(ref _isUsbScanning, value))
            {
                ScanUsbCommand.NotifyCanExecuteChanged();
                UpdateUsbActionState();
            }
        }
    }

    public string UsbScanButtonText
    {
        get => _usbScanButtonText;
        private set => SetProperty(ref _usbScanButtonText, value);
    }

    public string UsbStatusText
    {
        get => _usbStatusText;
        private set => SetProperty(ref _usbStatusText, value);
    }

    public string UsbRemovalHint
    {
        get => _usbRemovalHint;
        private set => SetProperty(ref _usbRemovalHint, value);
    }

    public string UsbDeepRepairHint
    {
        get => _usbDeepRepairHint;
        private set => SetProperty(ref _usbDeepRepairHint, value);
    }

    public bool CanRemoveSelectedUsb
    {
        get => _canRemoveSelectedUsb;
        private set => SetProperty(ref _canRemoveSelectedUsb, value);
    }

    public bool CanReenumerateUsbBranch
    {
        get => _canReenumerateUsbBranch;
        private set => SetProperty(ref _canReenumerateUsbBranch, value);
    }

    public bool CanRestartSelectedUsb
    {
        get => _canRestartSelectedUsb;
        private set => SetProperty(ref _canRestartSelectedUsb, value);
    }

    public bool CanDeepReinstallSelectedUsb
    {
        get => _canDeepReinstallSelectedUsb;
        private set => SetProperty(ref _canDeepReinstallSelectedUsb, value);
    }

    public bool CanRebuildSelectedUsbHub
    {
        get => _canRebuildSelectedUsbHub;
        private set => SetProperty(ref _canRebuildSelectedUsbHub, value);
    }

    public string UsbDeepRepair2Hint
    {
        get => _usbDeepRepair2Hint;
        private set => SetProperty(ref _usbDeepRepair2Hint, value);
    }

    public bool CanResetSelectedUsbController
    {
        get => _canResetSelectedUsbController;
        private set => SetProperty(ref _canResetSelectedUsbController, value);
    }

    public string UsbDeepRepair3Hint
    {
        get => _usbDeepRepair3Hint;
        private set => SetProperty(ref _usbDeepRepair3Hint, value);
    }

    /// <summary>
    /// Each of the three filter toggles and the search text rebuilds the visible list immediately
    /// when it changes. Active filters combine with AND.
    /// </summary>
    public bool ShowOnlyProblems
    {
        get => _showOnlyProblems;
        set
        {
            if (SetProperty(ref _showOnlyProblems, value))
                ApplyUsbFilter();
        }
    }

    public bool ShowOnlyDisconnected
    {
        get => _showOnlyDisconnected;
        set
        {
            if (SetProperty(ref _showOnlyDisconnected, value))
                ApplyUsbFilter();
        }
    }

    public bool ShowOnlySafeCleanup
    {
        get => _showOnlySafeCleanup;
        set
        {
            if (SetProperty(ref _showOnlySafeCleanup, value))
                ApplyUsbFilter();
        }
    }

    public string UsbSearchText
    {
        get => _usbSearchText;
        set
        {
            // Null from a binding is stored as an empty string, so ApplyUsbFilter can call Trim
            // without a null check.
            if (SetProperty(ref _usbSearchText, value ?? string.Empty))
                ApplyUsbFilter();
        }
    }

    public UsbPhysicalDeviceGroup? SelectedUsbGroup
    {
        get => _selectedUsbGroup;
        set
        {
            // Changing the selection recomputes every USB action flag and all four hints for the
            // new group.
            if (SetProperty(ref _selectedUsbGroup, value))
                UpdateUsbActionState();
        }
    }

    /// <summary>
    /// Removes the stored PnP functions of a disconnected, green group. Unlike the other USB
    /// actions it returns nothing, so the outcome is visible only in UsbStatusText. The following
    /// rescan rebuilds the groups; if the removed group is gone, the first visible group becomes
    /// selected.
    /// </summary>
    public async Task RemoveSelectedUsbAsync()
    {
        var selected = SelectedUsbGroup;

        // Repeats the checks behind the flag, so a direct call while disabled or busy does nothing
        // and returns before any state changes.
        if (selected is null || !CanRemoveSelectedUsb || IsUsbScanning)
            return;

        // Setting busy first makes UpdateUsbActionState clear every USB Can flag before the
        // service is awaited, so no second USB action can be started meanwhile.
        IsUsbScanning = true;
        UsbScanButtonText = "Bitte warten...";
        UsbStatusText = "Sicherheitsprüfung vor Gruppenbereinigung: " + selected.Name;

        try
        {
            var result = await _usbRepair.RemoveDisconnectedGroupAsync(selected.GroupId);
            // A successful service call is followed by a full rescan, with the formatted result as
            // status prefix. If the rescan throws, the catch below reports the exception even
            // though the removal call itself returned.
            await LoadUsbInventoryAsync(FormatResult(result));
        }
        catch (Exception ex)
        {
            _logger.Error("USB-Gerätegruppenbereinigung in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "Bereinigung fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            // Clearing busy last re-enables the scan command and recomputes the flags from the
            // freshly loaded groups.
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Returns null when the guard stops it, the service result on success, and a Fail result built
    /// from the exception otherwise. The restart, reinstall, hub and controller methods below
    /// follow the same contract and the same busy sequence.
    /// </summary>
    public async Task<OperationResult?> ReenumerateSelectedUsbBranchAsync()
    {
        var selected = SelectedUsbGroup;

        if (selected is null || !CanReenumerateUsbBranch || IsUsbScanning)
            return null;

        IsUsbScanning = true;
        UsbScanButtonText = "Bitte warten...";
        UsbStatusText = "Physisches Gerät wird neu erkannt: " + selected.Name;

        try
        {
            // Works on the whole physical group by GroupId. UpdateUsbActionState allows this step
            // for every non-controller group, including disconnected ones and groups with a
            // present HID or storage function.
            var result = await _usbRepair.ReenumerateUsbGroupAsync(selected.GroupId);
            await LoadUsbInventoryAsync(FormatResult(result));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("USB-Gruppen-Neuerkennung in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "USB-Gerätereparatur fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "USB-Gerätereparatur fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Direct disable/enable of the group. It is enabled only for present, non-controller groups
    /// without a present HID or mass-storage member and, for hubs, without such a device anywhere
    /// below in the cached tree.
    /// </summary>
    public async Task<OperationResult?> RestartSelectedUsbAsync()
    {
        var selected = SelectedUsbGroup;

        if (selected is null || !CanRestartSelectedUsb || IsUsbScanning)
            return null;

        IsUsbScanning = true;
        UsbScanButtonText = "Bitte warten...";
        UsbStatusText = "Physisches Gerät wird neu gestartet: " + selected.Name;

        try
        {
            var result = await _usbRepair.RestartPresentGroupAsync(selected.GroupId);
            await LoadUsbInventoryAsync(FormatResult(result));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("USB-Gerätegruppenneustart in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "USB-Neustart fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "USB-Neustart fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Stage 2 device reinstall. Its flag comes straight from the group's CanDeepReinstall and does
    /// not depend on the parent-hub checks.
    /// </summary>
    public async Task<OperationResult?> DeepReinstallSelectedUsbAsync()
    {
        var selected = SelectedUsbGroup;

        if (selected is null || !CanDeepReinstallSelectedUsb || IsUsbScanning)
            return null;

        IsUsbScanning = true;
        UsbScanButtonText = "Bitte warten...";
        UsbStatusText = "USB Deep Repair: physisches Gerät wird vollständig neu eingerichtet: " + selected.Name;

        try
        {
            var result = await _usbRepair.DeepReinstallGroupAsync(selected.GroupId);
            await LoadUsbInventoryAsync(FormatResult(result));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("USB Deep Reinstall in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "USB Deep Repair fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "USB Deep Repair fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Stage 2 hub rebuild. It is enabled only when a present parent hub is found in the cache and
    /// no sensitive present device hangs anywhere below that hub.
    /// </summary>
    public async Task<OperationResult?> RebuildSelectedUsbHubAsync()
    {
        var selected = SelectedUsbGroup;

        if (selected is null || !CanRebuildSelectedUsbHub || IsUsbScanning)
            return null;

        IsUsbScanning = true;
        UsbScanButtonText = "Bitte warten...";
        UsbStatusText = "USB Deep Repair: Parent-Hub/Port-Zweig wird neu aufgebaut: " + selected.Name;

        try
        {
            var result = await _usbRepair.RebuildParentHubAsync(selected.GroupId);
            await LoadUsbInventoryAsync(FormatResult(result));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("USB Hub Deep Repair in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "USB Hub Deep Repair fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "USB Hub Deep Repair fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Stage 3 controller reset. It is enabled only when a present host controller is found on or
    /// above a group member and no present mass-storage function sits below that controller.
    /// </summary>
    public async Task<OperationResult?> ResetSelectedUsbControllerAsync()
    {
        var selected = SelectedUsbGroup;

        if (selected is null || !CanResetSelectedUsbController || IsUsbScanning)
            return null;

        IsUsbScanning = true;
        UsbScanButtonText = "Bitte warten...";
        UsbStatusText = "USB Deep Repair Stufe 3: Hostcontroller-Zweig wird vollständig zurückgesetzt: " + selected.Name;

        try
        {
            var result = await _usbRepair.ResetHostControllerAsync(selected.GroupId);
            await LoadUsbInventoryAsync(FormatResult(result));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("USB Hostcontroller Deep Repair in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "USB Hostcontroller Deep Repair fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "USB Hostcontroller Deep Repair fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Read-only scan behind ScanUsbCommand. The busy check repeats the command's CanExecute, so a
    /// direct call during another USB operation returns without effect.
    /// </summary>
    private async Task ScanUsbAsync()
    {
        if (IsUsbScanning)
            return;

        IsUsbScanning = true;
        UsbScanButtonText = "USB/PnP wird analysiert...";
        UsbStatusText = "Windows-PnP-Datenbank und Gerätecontainer werden gelesen... Es wird nichts verändert.";

        try
        {
            await LoadUsbInventoryAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("USB/PnP-Analyse in der UI fehlgeschlagen.", ex, "UI");
            UsbStatusText = "Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            UsbScanButtonText = "USB/PnP analysieren";
            IsUsbScanning = false;
        }
    }

    /// <summary>
    /// Rebuilds both caches from a single service scan, refreshes the visible list and writes a
    /// summary. Exceptions from the scan propagate to the calling method, which owns the busy flag
    /// and the error text.
    /// </summary>
    private async Task LoadUsbInventoryAsync(string? prefix = null)
    {
        var result = await _usbInventory.ScanAsync();

        // Both caches are cleared before the success check. After a failed scan the hierarchy
        // lookups therefore see no devices, and no stale group from an earlier scan can be acted
        // on.
        _allUsbDevices.Clear();
        _allUsbGroups.Clear();

        if (!result.Success)
        {
            UsbGroups.Clear();
            SelectedUsbGroup = null;
            UsbStatusText = "Analyse fehlgeschlagen: " + result.Error;
            return;
        }

        _allUsbDevices.AddRange(result.Devices);
        _allUsbGroups.AddRange(UsbDeviceGrouping.Build(result.Devices));
        // Filtering runs before the counts. The counts use _allUsbGroups, so the summary describes
        // every group regardless of the active filters.
        ApplyUsbFilter();
        var present = _allUsbGroups.Count(x => x.IsPresent);
        var disconnected = _allUsbGroups.Count(x => !x.IsPresent);
        var safe = _allUsbGroups.Count(x => x.CanSafeCleanup);
        // Orange means disconnected and marked for review. A present group with Review safety is
        // not counted here.
        var manual = _allUsbGroups.Count(x => !x.IsPresent && x.CleanupSafety == UsbCleanupSafety.Review);
        var problems = _allUsbGroups.Count(x => x.HasProblem);
        // Example: 12 groups from 40 functions, with 9 present, 3 disconnected, 2 green, 1 orange,
        // 0 problems and 1.84 s, give "12 physische Geräte · 40 PnP-Funktionen · 9 vorhanden · 3
        // getrennt/gespeichert · 2 grün · 1 orange · 0 mit Problem · 1.8 s". The decimal separator
        // follows the current culture.
        var displayed =
            $"{_allUsbGroups.Count} physische Geräte · {result.TotalCount} PnP-Funktionen · {present} vorhanden · " +
            $"{disconnected} getrennt/gespeichert · {safe} grün · {manual} orange · {problems} mit Problem · " +
            $"{result.Duration.TotalSeconds:0.0} s";

        // A non-blank prefix from a repair result is joined with " | ". For example, prefix "OK"
        // gives "OK | 12 physische Geräte · …".
        UsbStatusText = string.IsNullOrWhiteSpace(prefix) ? displayed : prefix + " | " + displayed;
    }

    /// <summary>
    /// Rebuilds UsbGroups from the full group cache and the current filters, keeps the selection
    /// where possible, then recomputes the action flags.
    /// </summary>
    private void ApplyUsbFilter()
    {
        // The search text is trimmed, so whitespace-only input applies no text filter.
        var needle = UsbSearchText.Trim();
        // Filters are chained lazily and evaluated once in the foreach below. Each enabled toggle
        // narrows the previous result; for example, problems plus disconnected keeps only
        // disconnected groups that have a problem.
        IEnumerable<UsbPhysicalDeviceGroup> filteredGroups = _allUsbGroups;

        if (ShowOnlyProblems)
            filteredGroups = filteredGroups.Where(x => x.HasProblem);

        if (ShowOnlyDisconnected)
            filteredGroups = filteredGroups.Where(x => !x.IsPresent);

        if (ShowOnlySafeCleanup)
            filteredGroups = filteredGroups.Where(x => x.CanSafeCleanup);

        if (!string.IsNullOrWhiteSpace(needle))
            filteredGroups = filteredGroups.Where(x => Contains(x.SearchText, needle));

        // The selected GroupId is saved before the list is rebuilt, so the same physical device
        // can be selected again among the new group objects after a rescan.
        var selectedId = SelectedUsbGroup?.GroupId;

        UsbGroups.Clear();
        foreach (var group in filteredGroups)
            UsbGroups.Add(group);

        // Reselection compares GroupId case-insensitively. If the group is filtered out or gone,
        // the first visible group is selected; an empty list leaves the selection null.
        SelectedUsbGroup = selectedId is null
            ? UsbGroups.FirstOrDefault()
            : UsbGroups.FirstOrDefault(x => x.GroupId.Equals(selectedId, StringComparison.OrdinalIgnoreCase))
              ?? UsbGroups.FirstOrDefault();

        // Called explicitly because the selection setter skips UpdateUsbActionState when the same
        // group instance stays selected, which is the case when only a filter changed.
        UpdateUsbActionState();
    }

    /// <summary>
    /// Decides every USB action flag and hint from the selection, admin rights, the busy state and
    /// the cached hierarchy. All flags are reset first, and each early return leaves the remaining
    /// ones false, so a branch only has to enable what it allows.
    /// </summary>
    private void UpdateUsbActionState()
    {
        CanRemoveSelectedUsb = false;
        CanReenumerateUsbBranch = false;
        CanRestartSelectedUsb = false;
        CanDeepReinstallSelectedUsb = false;
        CanRebuildSelectedUsbHub = false;
        CanResetSelectedUsbController = false;
        var selected = SelectedUsbGroup;

        if (selected is null)
        {
            UsbRemovalHint = "Nach der Analyse können grün markierte physische Altgeräte komplett bereinigt werden.";
            UsbDeepRepairHint = "Markiere ein physisches Gerät. MiWinMa zeigt dann die erlaubten Reparaturschritte.";
            UsbDeepRepair2Hint = "Deep Repair Stufe 2 wird erst nach Auswahl eines physischen Geräts freigegeben.";
            UsbDeepRepair3Hint = "Deep Repair Stufe 3 wird erst nach Auswahl eines Geräts im betroffenen USB-Zweig freigegeben.";
            return;
        }

        // Without admin rights nothing is enabled. A green candidate gets a
        // restart-as-administrator hint; any other group shows the cleanup reason from the
        // grouping.
        if (!_privileges.IsAdministrator)
        {
            UsbRemovalHint = selected.CanSafeCleanup
                ? "Grüner Altgeräte-Kandidat. Zum Entfernen MiWinMa bitte als Administrator neu starten."
                : selected.CleanupReason;
            UsbDeepRepairHint = "USB Deep Repair benötigt Administratorrechte.";
            UsbDeepRepair2Hint = "USB Deep Repair Stufe 2 benötigt Administratorrechte.";
            UsbDeepRepair3Hint = "USB Deep Repair Stufe 3 benötigt Administratorrechte.";
            return;
        }

        // This branch is reached while an action runs, because the IsUsbScanning setter calls this
        // method on every change.
        if (IsUsbScanning)
        {
            UsbRemovalHint = "Bitte warten, bis die laufende USB/PnP-Aktion abgeschlossen ist.";
            UsbDeepRepairHint = "Bitte warten, bis die laufende USB/PnP-Aktion abgeschlossen ist.";
            UsbDeepRepair2Hint = "Bitte warten, bis die laufende USB/PnP-Aktion abgeschlossen ist.";
            UsbDeepRepair3Hint = "Bitte warten, bis die laufende USB/PnP-Aktion abgeschlossen ist.";
            return;
        }

        // Green groups can be removed. Present groups are excluded, and disconnected non-green
        // groups show the reason supplied by the grouping.
        if (selected.CanSafeCleanup)
        {
            CanRemoveSelectedUsb = true;
            UsbRemovalHint =
                $"Grüner Altgeräte-Kandidat. MiWinMa entfernt alle {selected.FunctionCount} gespeicherten PnP-Funktionen dieses physischen Geräts; der DriverStore bleibt unverändert.";
        }
        else if (selected.IsPresent)
        {
            UsbRemovalHint =
                "Dieses physische Gerät ist aktuell vorhanden und deshalb von der Altgeräte-Löschung ausgeschlossen.";
        }
        else
        {
            UsbRemovalHint = selected.CleanupReason;
        }

        // Stages 2 and 3 are evaluated before the controller check, so their flags and hints are
        // set even when the routine steps below return early.
        UpdateUsbDeepRepair2State(selected);
        UpdateUsbDeepRepair3State(selected);

        var primary = selected.PrimaryDevice;
        // A group counts as a controller if any member or the primary device is a host controller.
        // Such groups get neither re-enumeration nor restart; only stage 3 applies to them.
        var usbControllerSelected = selected.Members.Any(x => x.Kind == UsbDeviceKind.HostController) ||
                                    primary.Kind == UsbDeviceKind.HostController;

        if (usbControllerSelected)
        {
            UsbDeepRepairHint =
                "USB-Hostcontroller werden nicht über die normalen Gerätefunktionen neu gestartet. " +
                "Dafür gibt es unten die separat abgesicherte Deep-Repair-Stufe 3.";
            return;
        }

        // Re-enumeration is allowed for every non-controller group, whether present or
        // disconnected.
        CanReenumerateUsbBranch = true;

        if (!selected.IsPresent)
        {
            UsbDeepRepairHint =
                $"Das physische Gerät ist getrennt. MiWinMa kann über seinen Root-Devnode/Parent-Hub den gesamten Geräte-Zweig neu erkennen lassen ({selected.FunctionCount} bekannte Funktionen).";
            return;
        }

        // Present HID and mass-storage members block the direct disable/enable restart. Only
        // members that are present are checked, so a stored, disconnected storage function does
        // not block it.
        if (selected.Members.Any(x => x.IsPresent && x.Kind == UsbDeviceKind.Hid))
        {
            UsbDeepRepairHint =
                "Das physische Gerät enthält eine aktive Maus/Tastatur bzw. HID-Funktion. Direktes Disable/Enable ist geschützt; Zweig-Neuerkennung bleibt möglich.";
            return;
        }

        if (selected.Members.Any(x => x.IsPresent && x.Kind == UsbDeviceKind.MassStorage))
        {
            UsbDeepRepairHint =
                "Das physische Gerät enthält einen aktiven USB-Datenträger. Direktes Disable/Enable ist geschützt; Zweig-Neuerkennung bleibt möglich.";
            return;
        }

        // For a hub, the protection extends to every present HID or mass-storage device anywhere
        // below it in the cached tree.
        if (primary.Kind == UsbDeviceKind.Hub && HubContainsProtectedPresentDevice(primary.InstanceId))
        {
            UsbDeepRepairHint =
                "Dieser Hub enthält eine aktive Maus/Tastatur oder einen aktiven USB-Datenträger. " +
                "Direkter Hub-Neustart ist geschützt; Zweig-Neuerkennung bleibt möglich.";
            return;
        }

        CanRestartSelectedUsb = true;

        // Groups with more than one function get one shared hint. A single function gets a hint
        // chosen by its kind, with a generic text for every other kind.
        UsbDeepRepairHint = selected.FunctionCount > 1
            ? $"MiWinMa behandelt diese {selected.FunctionCount} Windows-Funktionen als ein physisches Gerät und startet den gemeinsamen Root-Devnode."
            : primary.Kind switch
            {
                UsbDeviceKind.Hub =>
                    "Der Hub kann temporär deaktiviert und direkt wieder aktiviert werden. Geräte an diesem Hub können kurz verschwinden.",
                UsbDeviceKind.Network =>
                    "Der USB-Netzwerkadapter kann neu gestartet werden. Die Netzwerkverbindung wird dabei kurz unterbrochen.",
                UsbDeviceKind.Audio =>
                    "Das USB-Audiogerät kann neu gestartet werden. Audio fällt dabei kurz aus.",
                UsbDeviceKind.Bluetooth =>
                    "Der USB-Bluetooth-Zweig kann neu gestartet werden. Bluetooth-Verbindungen werden kurz getrennt.",
                _ => "Das ausgewählte USB-Gerät kann temporär deaktiviert und unmittelbar wieder aktiviert werden."
            };
    }

    /// <summary>
    /// Sets the stage 2 flags and builds UsbDeepRepair2Hint by appending sentences. The reinstall
    /// flag is set first; the hub rebuild flag is set only at the end, once every check has passed.
    /// </summary>
    private void UpdateUsbDeepRepair2State(UsbPhysicalDeviceGroup selected)
    {
        CanDeepReinstallSelectedUsb = selected.CanDeepReinstall;

        var parentHub = ResolvePresentHubFromCache(selected.PrimaryDevice);

        // A group whose primary device is a host controller keeps the reinstall flag from the
        // group but never gets a hub rebuild, because the method returns before that flag is set.
        if (selected.PrimaryDevice.Kind == UsbDeviceKind.HostController)
        {
            UsbDeepRepair2Hint =
                "Hostcontroller bleibt geschützt. Deep Repair arbeitet nur unterhalb des Controllers.";
            return;
        }

        // Example: CanDeepReinstall false with reason R yields "Gerät tief neu einrichten:
        // gesperrt – R". The later checks append to this text instead of replacing it.
        UsbDeepRepair2Hint = selected.CanDeepReinstall
            ? selected.DeepReinstallReason
            : $"Gerät tief neu einrichten: gesperrt – {selected.DeepReinstallReason}";

        // Without a present hub in the cache, the rebuild stays disabled and only the appended
        // sentence explains why.
        if (parentHub is null)
        {
            UsbDeepRepair2Hint +=
                " Parent-Hub konnte aus der aktuellen PnP-Hierarchie nicht bestimmt werden.";
            return;
        }

        var hubDescendants = GetCachedDescendants(parentHub.InstanceId);
        // Sensitive devices are searched across the whole hub subtree, not only below the selected
        // device, because a rebuild affects everything attached to that hub.
        var protectedHubDescendants = hubDescendants
            .Where(IsSensitivePresentHubDescendantForUi)
            .ToList();

        if (protectedHubDescendants.Count > 0)
        {
            // Names are de-duplicated case-insensitively and capped at five. For example, "Disk",
            // "disk" and "Cam" are listed as "Disk, Cam".
            var protectedNames = string.Join(
                ", ",
                protectedHubDescendants
                    .Select(x => x.Name)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Take(5));

            UsbDeepRepair2Hint +=
                $" Hub-Neuaufbau derzeit geschützt, weil am selben Hub schützenswerte aktive Geräte hängen: {protectedNames}.";
            return;
        }

        CanRebuildSelectedUsbHub = true;

        // HID and audio do not block the rebuild by kind, so they are counted and listed as
        // affected instead. For example, 2 HID and 1 audio give "2 HID/Eingabefunktion(en), 1
        // Audiofunktion(en)".
        var hid = hubDescendants.Count(x => x.IsPresent && x.Kind == UsbDeviceKind.Hid);
        var audio = hubDescendants.Count(x => x.IsPresent && x.Kind == UsbDeviceKind.Audio);
        var protectedParts = new List<string>();

        if (hid > 0)
            protectedParts.Add($"{hid} HID/Eingabefunktion(en)");

        if (audio > 0)
            protectedParts.Add($"{audio} Audiofunktion(en)");

        var protectedText = protectedParts.Count == 0
            ? "keine schützenswerten aktiven Untergeräte erkannt"
            : string.Join(", ", protectedParts);

        UsbDeepRepair2Hint +=
            $" Parent-Hub kann tief neu aufgebaut werden; betroffen: {protectedText}. " +
            "Maus/Tastatur kann dabei kurz ausfallen.";
    }

    /// <summary>
    /// Stage 3 gate. It finds the present host controller for the selection and blocks the reset
    /// while any present mass-storage function is below it. Otherwise it enables the reset and
    /// summarizes which functions will drop out.
    /// </summary>
    private void UpdateUsbDeepRepair3State(UsbPhysicalDeviceGroup selected)
    {
        CanResetSelectedUsbController = false;

        var controller = ResolvePresentControllerFromCache(selected);

        if (controller is null)
        {
            UsbDeepRepair3Hint =
                "Für diese Auswahl konnte kein aktiver USB-Hostcontroller eindeutig bestimmt werden.";
            return;
        }

        var descendants = GetCachedDescendants(controller.InstanceId);
        // Only present mass storage blocks stage 3. HID, audio, network and Bluetooth are listed
        // as affected but never block it.
        var protectedExternalDevices = descendants
            .Where(x => x.IsPresent && x.Kind == UsbDeviceKind.MassStorage)
            .ToList();

        if (protectedExternalDevices.Count > 0)
        {
            var names = string.Join(
                ", ",
                protectedExternalDevices
                    .Select(x => x.Name)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Take(5));

            UsbDeepRepair3Hint =
                $"Controller-Reset gesperrt: aktive USB-Datenträger zuerst sicher auswerfen und abziehen ({names}).";
            return;
        }

        CanResetSelectedUsbController = true;

        var activeFunctions = descendants
            .Where(x => x.IsPresent)
            .ToList();

        var hubs = activeFunctions
            .Count(x => x.Kind == UsbDeviceKind.Hub);

        var hid = activeFunctions
            .Count(x => x.Kind == UsbDeviceKind.Hid);

        var audio = activeFunctions
            .Count(x => x.Kind == UsbDeviceKind.Audio);

        var network = activeFunctions
            .Count(x => x.Kind == UsbDeviceKind.Network);

        var bluetooth = activeFunctions
            .Count(x => x.Kind == UsbDeviceKind.Bluetooth);

        // Active functions and hubs are always listed, even at zero; the other kinds appear only
        // when present. Example: 7 active with 2 hubs and 3 HID give "7 aktive Unterfunktion(en),
        // 2 Hub(s), 3 HID".
        var parts = new List<string>
        {
            $"{activeFunctions.Count} aktive Unterfunktion(en)",
            $"{hubs} Hub(s)"
        };

        if (hid > 0)
            parts.Add($"{hid} HID");

        if (audio > 0)
            parts.Add($"{audio} Audio");

        if (network > 0)
            parts.Add($"{network} Netzwerk");

        if (bluetooth > 0)
            parts.Add($"{bluetooth} Bluetooth");

        // Only the file name of the controller's INF path is tested. "oem12.inf" starts with "oem"
        // case-insensitively and selects the export sentence; any other name selects the inbox
        // sentence.
        var preloadText = Path.GetFileName(controller.InfPath)
            .StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                ? " Der OEM-Controller-Treiber wird vorab exportiert."
                : " Der Windows-/Inbox-Treiber bleibt im DriverStore.";

        UsbDeepRepair3Hint =
            $"Hardcore-Reset für {controller.Name}: {string.Join(", ", parts)}. " +
            "Alle Geräte an diesem Controller verschwinden kurzzeitig; Maus/Tastatur, Audio, Bluetooth oder USB-Netzwerk können vorübergehend ausfallen." +
            preloadText;
    }
    /// <summary>
    /// Returns the first present host controller found on or above any group member. Present
    /// members are tried first, because OrderByDescending on a bool puts true before false.
    /// </summary>
    private UsbDeviceInfo? ResolvePresentControllerFromCache(UsbPhysicalDeviceGroup selected)
    {
        // Try every function, not only a PrimaryDevice heuristic. The live PnP
        // tree can report a hub first and still have its USB controller above it.
        foreach (var candidate in selected.Members
                     .OrderByDescending(x => x.IsPresent))
        {
            if (candidate.IsPresent && candidate.Kind == UsbDeviceKind.HostController)
                return candidate;

            // Each member gets its own visited set. A repeated instance ID means the cached parent
            // links form a cycle, and that walk ends.
            var currentParentId = candidate.ParentInstanceId;
            var guard = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // At most 24 parent steps per member. The walk ends early when a parent is missing
            // from the cache; a controller that is not present does not stop it, and the walk
            // continues above it.
            for (var i = 0; i < 24 && !string.IsNullOrWhiteSpace(currentParentId); i++)
            {
                if (!guard.Add(currentParentId))
                    break;

                var parent = _allUsbDevices.FirstOrDefault(x =>
                    x.InstanceId.Equals(currentParentId, StringComparison.OrdinalIgnoreCase));

                if (parent is null)
                    break;

                if (parent.IsPresent && parent.Kind == UsbDeviceKind.HostController)
                    return parent;

                currentParentId = parent.ParentInstanceId;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the device itself if it is a present hub, otherwise the nearest present hub above it
    /// within 16 steps. Any host controller, present or not, ends the search, so a hub above the
    /// controller is never returned. A missing parent or a cycle yields null.
    /// </summary>
    private UsbDeviceInfo? ResolvePresentHubFromCache(UsbDeviceInfo selected)
    {
        if (selected.IsPresent && selected.Kind == UsbDeviceKind.Hub)
            return selected;

        var currentParentId = selected.ParentInstanceId;
        var guard = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < 16 && !string.IsNullOrWhiteSpace(currentParentId); i++)
        {
            if (!guard.Add(currentParentId))
                break;

            var parent = _allUsbDevices.FirstOrDefault(x =>
                x.InstanceId.Equals(currentParentId, StringComparison.OrdinalIgnoreCase));

            if (parent is null)
                break;

            if (parent.IsPresent && parent.Kind == UsbDeviceKind.Hub)
                return parent;

            if (parent.Kind == UsbDeviceKind.HostController)
                break;

            currentParentId = parent.ParentInstanceId;
        }

        return null;
    }

    /// <summary>
    /// Breadth-first collection of every cached device below the given instance, in level order.
    /// The start ID is pre-marked as seen, so a cycle leading back to it cannot add it, and the
    /// start device itself is never in the result. Each dequeued ID scans the whole cache, so the
    /// cost grows with subtree size times cache size.
    /// </summary>
    private List<UsbDeviceInfo> GetCachedDescendants(string parentInstanceId)
    {
        var result = new List<UsbDeviceInfo>();
        var queue = new Queue<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            parentInstanceId
        };

        queue.Enqueue(parentInstanceId);

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();

            // Devices with a blank ParentInstanceId are skipped before the comparison, so root
            // entries never match as children.
            foreach (var child in _allUsbDevices.Where(x =>
                         !string.IsNullOrWhiteSpace(x.ParentInstanceId) &&
                         x.ParentInstanceId.Equals(parent, StringComparison.OrdinalIgnoreCase)))
            {
                if (!seen.Add(child.InstanceId))
                    continue;

                result.Add(child);
                queue.Enqueue(child.InstanceId);
            }
        }

        return result;
    }

    /// <summary>
    /// Decides whether a present device below a hub blocks the stage 2 hub rebuild. Devices that
    /// are not present never block. HID and audio block only through the class, filter or provider
    /// checks, not by their kind.
    /// </summary>
    private static bool IsSensitivePresentHubDescendantForUi(UsbDeviceInfo device)
    {
        if (!device.IsPresent)
            return false;

        if (device.Kind is UsbDeviceKind.MassStorage or UsbDeviceKind.Network or UsbDeviceKind.Bluetooth)
            return true;

        // Protect specialized and preconfigured devices from a parent-hub rebuild
        // unless their driver is demonstrably the generic Microsoft inbox driver.
        if (device.ClassName.Equals("Printer", StringComparison.OrdinalIgnoreCase) ||
            device.ClassName.Equals("PrintQueue", StringComparison.OrdinalIgnoreCase) ||
            device.ClassName.Equals("Image", StringComparison.OrdinalIgnoreCase) ||
            device.ClassName.Equals("Camera", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any upper or lower filter driver marks the device as sensitive, whatever its class or
        // provider.
        if (device.UpperFilters.Count > 0 || device.LowerFilters.Count > 0)
            return true;

        // A blank provider does not make the device sensitive. A non-blank provider does, unless
        // it contains "Microsoft" in any letter case.
        return !string.IsNullOrWhiteSpace(device.DriverProvider) &&
               !device.DriverProvider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Same breadth-first walk as GetCachedDescendants, but it stops at the first present HID or
    /// mass-storage device and returns true. Children that are not present are still queued, so a
    /// protected device below a stored, disconnected hub is found as well.
    /// </summary>
    private bool HubContainsProtectedPresentDevice(string hubInstanceId)
    {
        var queue = new Queue<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            hubInstanceId
        };

        queue.Enqueue(hubInstanceId);

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();

            foreach (var child in _allUsbDevices.Where(x =>
                         !string.IsNullOrWhiteSpace(x.ParentInstanceId) &&
                         x.ParentInstanceId.Equals(parent, StringComparison.OrdinalIgnoreCase)))
            {
                if (!seen.Add(child.InstanceId))
                    continue;

                // The pattern parses as Kind is (Hid or MassStorage), so either kind matches, and
                // only when the child is present.
                if (child.IsPresent && child.Kind is UsbDeviceKind.Hid or UsbDeviceKind.MassStorage)
                    return true;

                queue.Enqueue(child.InstanceId);
            }
        }

        return false;
    }

    /// <summary>
    /// Joins message and details with " · ". For example, message "OK" and details "3 entfernt"
    /// give "OK · 3 entfernt", while blank details give just "OK".
    /// </summary>
    private static string FormatResult(OperationResult result)
    {
        var displayed = result.Message;

        if (!string.IsNullOrWhiteSpace(result.Details))
            displayed += " · " + result.Details;

        return displayed;
    }

    /// <summary>
    /// Culture-aware, case-insensitive substring match used by the search filter.
    /// </summary>
    private static bool Contains(string source, string needle) =>
        source.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Created in InitializeNetwork. The null! initializer only satisfies nullability until the
    /// constructor has run.
    /// </summary>
    public IAsyncRelayCommand ScanNetworkCommand { get; private set; } = null!;

    public bool IsNetworkBusy
    {
        get => _isNetworkBusy;
        private set
        {
            // Like the USB flag, a change re-evaluates the scan command and recomputes every
            // network Can flag and the hint.
            if (SetProperty(ref _isNetworkBusy, value))
            {
                ScanNetworkCommand.NotifyCanExecuteChanged();
                UpdateNetworkActionState();
            }
        }
    }

    public string NetworkStatusText
    {
        get => _networkStatusText;
        private set => SetProperty(ref _networkStatusText, value);
    }

    public string NetworkScanButtonText
    {
        get => _networkScanButtonText;
        private set => SetProperty(ref _networkScanButtonText, value);
    }

    public string NetworkActionHint
    {
        get => _networkActionHint;
        private set => SetProperty(ref _networkActionHint, value);
    }

    public NetworkAdapterInfo? SelectedNetworkAdapter
    {
        get => _selectedNetworkAdapter;
        set
        {
            if (SetProperty(ref _selectedNetworkAdapter, value))
                UpdateNetworkActionState();
        }
    }

    public bool CanRepairNetworkCaches
    {
        get => _canRepairNetworkCaches;
        private set => SetProperty(ref _canRepairNetworkCaches, value);
    }

    public bool CanRenewSelectedDhcp
    {
        get => _canRenewSelectedDhcp;
        private set => SetProperty(ref _canRenewSelectedDhcp, value);
    }

    public bool CanResetWinsock
    {
        get => _canResetWinsock;
        private set => SetProperty(ref _canResetWinsock, value);
    }

    /// <summary>
    /// Creates the scan command and sets the first flags and hint. It has to run before
    /// IsNetworkBusy ever changes, because that setter notifies this command.
    /// </summary>
    private void InitializeNetwork()
    {
        ScanNetworkCommand = new AsyncRelayCommand(
            ScanNetworkAsync,
            () => !IsNetworkBusy);

        UpdateNetworkActionState();
    }

    /// <summary>
    /// Read-only adapter analysis. Errors are logged and shown, and busy is cleared in finally so
    /// the flags are recomputed in every case.
    /// </summary>
    private async Task ScanNetworkAsync()
    {
        if (IsNetworkBusy)
            return;

        IsNetworkBusy = true;
        NetworkScanButtonText = "Netzwerk wird analysiert...";
        NetworkStatusText =
            "Adapter, IP-Konfiguration, DNS, Gateway, DHCP und Windows-Geräteidentität werden gelesen. Es wird nichts verändert.";

        try
        {
            await LoadNetworkInventoryAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Netzwerk-Analyse in der UI fehlgeschlagen.", ex, "UI");
            NetworkStatusText = "Netzwerk-Analyse fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            NetworkScanButtonText = "Netzwerk analysieren";
            IsNetworkBusy = false;
        }
    }

    /// <summary>
    /// Repairs the resolver and ARP caches, then reloads the adapters with the result as status
    /// prefix. The busy guard lives inside CanRepairNetworkCaches, which is false while busy.
    /// </summary>
    public async Task<OperationResult?> RepairNetworkCachesAsync()
    {
        if (!CanRepairNetworkCaches)
            return null;

        IsNetworkBusy = true;
        NetworkStatusText = "DNS-Resolvercache und IPv4-ARP-Cache werden repariert...";

        try
        {
            var result = await _networkRepair.RepairCachesAsync();
            await LoadNetworkInventoryAsync(FormatResult(result));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Netzwerk-Cache-Reparatur in der UI fehlgeschlagen.", ex, "UI");
            NetworkStatusText = "Netzwerk-Cache-Reparatur fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "Netzwerk-Cache-Reparatur fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            IsNetworkBusy = false;
        }
    }

    /// <summary>
    /// Renews DHCP for the selected adapter and passes its Id to the reload. The same adapter
    /// therefore stays selected even if the selection changed during the await.
    /// </summary>
    public async Task<OperationResult?> RenewSelectedDhcpAsync()
    {
        var selected = SelectedNetworkAdapter;

        if (selected is null || !CanRenewSelectedDhcp)
            return null;

        IsNetworkBusy = true;
        NetworkStatusText = "DHCP-Lease wird erneuert: " + selected.Name;

        try
        {
            var result = await _networkRepair.RenewDhcpAsync(selected.Id);
            await LoadNetworkInventoryAsync(FormatResult(result), selected.Id);
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("DHCP-Erneuerung in der UI fehlgeschlagen.", ex, "UI");
            NetworkStatusText = "DHCP-Erneuerung fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "DHCP-Erneuerung fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            IsNetworkBusy = false;
        }
    }

    /// <summary>
    /// Shows the service result directly and does not reload the adapter list, unlike the other two
    /// network repairs.
    /// </summary>
    public async Task<OperationResult?> ResetWinsockAsync()
    {
        if (!CanResetWinsock)
            return null;

        IsNetworkBusy = true;
        NetworkStatusText = "Winsock-Katalog wird gesichert und anschließend zurückgesetzt...";

        try
        {
            var result = await _networkRepair.ResetWinsockAsync();
            NetworkStatusText = FormatResult(result);
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Winsock-Reset in der UI fehlgeschlagen.", ex, "UI");
            NetworkStatusText = "Winsock-Reset fehlgeschlagen: " + ex.Message;
            return OperationResult.Fail(
                "Winsock-Reset fehlgeschlagen.",
                ex.Message);
        }
        finally
        {
            IsNetworkBusy = false;
        }
    }

    /// <summary>
    /// Replaces the adapter list from one analysis, restores the selection and writes the counts.
    /// Exceptions from the analysis go to the caller, which owns the busy flag.
    /// </summary>
    private async Task LoadNetworkInventoryAsync(
        string? prefix = null,
        string? preserveAdapterId = null)
    {
        // The Id is read before the await, and preserveAdapterId wins over the current selection.
        // With neither, or with no matching Id (compared case-insensitively), the first adapter is
        // selected.
        var previousId = preserveAdapterId ?? SelectedNetworkAdapter?.Id;
        var adapters = await _networkRepair.AnalyzeAsync();

        NetworkAdapters.Clear();
        foreach (var adapter in adapters)
            NetworkAdapters.Add(adapter);

        SelectedNetworkAdapter = previousId is null
            ? NetworkAdapters.FirstOrDefault()
            : NetworkAdapters.FirstOrDefault(x => x.Id.Equals(previousId, StringComparison.OrdinalIgnoreCase))
              ?? NetworkAdapters.FirstOrDefault();

        // Example: 5 adapters, 3 up, 2 with DHCP, 1 loopback and 1 virtual give "5 Adapter · 3
        // aktiv · 3 physisch/direkt · 1 virtuell · 2 mit DHCP". An adapter that is both virtual
        // and loopback counts only as virtual.
        var up = NetworkAdapters.Count(x => x.IsUp);
        var dhcp = NetworkAdapters.Count(x => x.IsDhcpEnabled);
        var physical = NetworkAdapters.Count(x => !x.IsVirtual && !x.IsLoopback);
        var virtualCount = NetworkAdapters.Count(x => x.IsVirtual);
        var displayed =
            $"{NetworkAdapters.Count} Adapter · {up} aktiv · {physical} physisch/direkt · {virtualCount} virtuell · {dhcp} mit DHCP";

        NetworkStatusText = string.IsNullOrWhiteSpace(prefix)
            ? displayed
            : prefix + " | " + displayed;

        // Called again because assigning an unchanged selection, such as null for an empty list,
        // does not fire the selection setter.
        UpdateNetworkActionState();
    }

    /// <summary>
    /// Flags are computed first and independently of the hint ladder below. Each needs admin rights
    /// and an idle section; DHCP renewal also needs CanRenewDhcp on the selected adapter, which is
    /// false when none is selected.
    /// </summary>
    private void UpdateNetworkActionState()
    {
        CanRepairNetworkCaches = _privileges.IsAdministrator && !IsNetworkBusy;
        CanRenewSelectedDhcp = _privileges.IsAdministrator &&
                               !IsNetworkBusy &&
                               SelectedNetworkAdapter?.CanRenewDhcp == true;
        CanResetWinsock = _privileges.IsAdministrator && !IsNetworkBusy;

        if (!_privileges.IsAdministrator)
        {
            NetworkActionHint =
                "Netzwerk-Reparaturen benötigen Administratorrechte. Die Diagnose selbst funktioniert ohne Änderungen am System.";
            return;
        }

        if (IsNetworkBusy)
        {
            NetworkActionHint = "Netzwerk-Aktion läuft. Bitte warten, bis die Prüfung bzw. Reparatur abgeschlossen ist.";
            return;
        }

        var selected = SelectedNetworkAdapter;

        if (selected is null)
        {
            NetworkActionHint =
                "Nach der Analyse einen Adapter auswählen. Statische IP-Konfigurationen werden in Stufe 1 nicht verändert.";
            return;
        }

        // The hint follows IsDhcpEnabled while the renewal flag follows CanRenewDhcp. The two come
        // separately from the adapter model.
        if (selected.IsDhcpEnabled)
        {
            NetworkActionHint =
                $"{selected.Name}: DHCP aktiv. Lease kann gezielt erneuert werden; Alias, GUID, DNS-/IP-Snapshot und PnP-Identität werden vorher gesichert.";
            return;
        }

        NetworkActionHint =
            $"{selected.Name}: statische/manuelle IPv4-Konfiguration erkannt. DHCP-Erneuerung bleibt gesperrt; DNS-/ARP-Cache-Reparatur ist möglich und verändert die statische IP nicht.";
    }

    /// <summary>
    /// A busy change here recomputes both this section's flags and the Windows Update flags,
    /// because each idle test reads both busy flags. For example, while SFC runs, every Windows
    /// Update action is disabled.
    /// </summary>
    public bool IsWindowsRepairBusy
    {
        get => _isWindowsRepairBusy;
        private set
        {
            if (SetProperty(ref _isWindowsRepairBusy, value))
            {
                UpdateWindowsRepairState();
                UpdateWindowsUpdateState();
            }
        }
    }

    public double WindowsRepairProgress
    {
        get => _windowsRepairProgress;
        private set => SetProperty(ref _windowsRepairProgress, value);
    }

    public bool IsWindowsRepairProgressIndeterminate
    {
        get => _isWindowsRepairProgressIndeterminate;
        private set => SetProperty(ref _isWindowsRepairProgressIndeterminate, value);
    }

    public string WindowsRepairPhase
    {
        get => _windowsRepairPhase;
        private set => SetProperty(ref _windowsRepairPhase, value);
    }

    public string WindowsRepairStatusText
    {
        get => _windowsRepairStatusText;
        private set => SetProperty(ref _windowsRepairStatusText, value);
    }

    public string WindowsHealthText
    {
        get => _windowsHealthText;
        private set => SetProperty(ref _windowsHealthText, value);
    }

    public string WindowsOutputText
    {
        get => _windowsOutputText;
        private set => SetProperty(ref _windowsOutputText, value);
    }

    public bool CanRunWindowsDiagnosis
    {
        get => _canRunWindowsDiagnosis;
        private set => SetProperty(ref _canRunWindowsDiagnosis, value);
    }

    public bool CanRunWindowsScanHealth
    {
        get => _canRunWindowsScanHealth;
        private set => SetProperty(ref _canRunWindowsScanHealth, value);
    }

    public bool CanRunWindowsRestoreHealth
    {
        get => _canRunWindowsRestoreHealth;
        private set => SetProperty(ref _canRunWindowsRestoreHealth, value);
    }

    public bool CanRunWindowsSfc
    {
        get => _canRunWindowsSfc;
        private set => SetProperty(ref _canRunWindowsSfc, value);
    }

    public bool CanCleanupWindowsComponentStore
    {
        get => _canCleanupWindowsComponentStore;
        private set => SetProperty(ref _canCleanupWindowsComponentStore, value);
    }

    public bool CanSelectWindowsRepairSource
    {
        get => _canSelectWindowsRepairSource;
        private set => SetProperty(ref _canSelectWindowsRepairSource, value);
    }

    public bool CanRestoreWindowsFromSource
    {
        get => _canRestoreWindowsFromSource;
        private set => SetProperty(ref _canRestoreWindowsFromSource, value);
    }

    /// <summary>
    /// A new path invalidates the in-place report and resets its texts, so in-place start and
    /// downgrade stay disabled until the new source is checked. Assigning the same path again
    /// changes nothing.
    /// </summary>
    public string WindowsRepairSourcePath
    {
        get => _windowsRepairSourcePath;
        private set
        {
            if (SetProperty(ref _windowsRepairSourcePath, value))
            {
                _windowsInPlaceReport = null;
                WindowsInPlaceStatusText = "Noch nicht geprüft. Für In-Place/Hardcore bitte 'Nur prüfen' verwenden.";
                WindowsInPlaceModeText = "Unbekannt";
                WindowsInPlaceSupportText = "Supportstatus noch nicht geprüft.";
                UpdateWindowsRepairState();
            }
        }
    }

    public string WindowsRepairSourceStatusText
    {
        get => _windowsRepairSourceStatusText;
        private set => SetProperty(ref _windowsRepairSourceStatusText, value);
    }

    public int? WindowsRepairSourceIndex
    {
        get => _windowsRepairSourceIndex;
        private set
        {
            // The index takes part in CanRestoreWindowsFromSource, so every change recomputes the
            // flags.
            if (SetProperty(ref _windowsRepairSourceIndex, value))
                UpdateWindowsRepairState();
        }
    }

    public string WindowsRollbackStatusText
    {
        get => _windowsRollbackStatusText;
        private set => SetProperty(ref _windowsRollbackStatusText, value);
    }

    public string WindowsInPlaceStatusText
    {
        get => _windowsInPlaceStatusText;
        private set => SetProperty(ref _windowsInPlaceStatusText, value);
    }

    public string WindowsInPlaceModeText
    {
        get => _windowsInPlaceModeText;
        private set => SetProperty(ref _windowsInPlaceModeText, value);
    }

    public string WindowsInPlaceSupportText
    {
        get => _windowsInPlaceSupportText;
        private set => SetProperty(ref _windowsInPlaceSupportText, value);
    }

    public bool CanCheckWindowsRollback
    {
        get => _canCheckWindowsRollback;
        private set => SetProperty(ref _canCheckWindowsRollback, value);
    }

    public bool CanStartWindowsRollback
    {
        get => _canStartWindowsRollback;
        private set => SetProperty(ref _canStartWindowsRollback, value);
    }

    public bool CanCheckWindowsInPlace
    {
        get => _canCheckWindowsInPlace;
        private set => SetProperty(ref _canCheckWindowsInPlace, value);
    }

    public bool CanStartWindowsInPlace
    {
        get => _canStartWindowsInPlace;
        private set => SetProperty(ref _canStartWindowsInPlace, value);
    }

    public bool CanStartWindowsDowngrade
    {
        get => _canStartWindowsDowngrade;
        private set => SetProperty(ref _canStartWindowsDowngrade, value);
    }

    /// <summary>
    /// Set only around the in-place check, separately from IsWindowsRepairBusy.
    /// UpdateWindowsRepairState does not read it.
    /// </summary>
    public bool IsWindowsInPlaceCheckBusy
    {
        get => _isWindowsInPlaceCheckBusy;
        private set => SetProperty(ref _isWindowsInPlaceCheckBusy, value);
    }

    /// <summary>
    /// Plain getters over the stored report fields; the fields are replaced directly by the
    /// diagnosis and check methods.
    /// </summary>
    public WindowsRollbackReport? WindowsRollbackReport => _windowsRollbackReport;

    public WindowsInPlacePreflightReport? WindowsInPlaceReport => _windowsInPlaceReport;

    /// <summary>
    /// Sets the initial Windows repair flags from the privilege service before any busy flag has
    /// changed.
    /// </summary>
    private void InitializeWindowsRepair()
    {
        UpdateWindowsRepairState();
    }

    /// <summary>
    /// Runs the health diagnosis and returns its report, or null when disabled or failed. On
    /// success the output box is replaced by the two DISM outputs from the report, discarding the
    /// lines streamed during the run.
    /// </summary>
    public async Task<WindowsHealthReport?> DiagnoseWindowsAsync()
    {
        if (!CanRunWindowsDiagnosis)
            return null;

        BeginWindowsOperation("Windows-Diagnose", "DISM CheckHealth und Komponentenspeicheranalyse werden ausgeführt...");

        try
        {
            var report = await _windowsRepair.DiagnoseAsync(CreateWindowsProgress());
            WindowsHealthText = report.StateText;
            WindowsRepairStatusText = report.Summary;
            WindowsOutputText = BuildHealthOutput(report);
            // Sets the bar to full and determinate even when the service reported no percentage.
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return report;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Systemdiagnose in der UI fehlgeschlagen.", ex, "UI");
            WindowsHealthText = "Rot – Diagnose fehlgeschlagen";
            WindowsRepairStatusText = "Windows-Diagnose fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return null;
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Returns the service result. The output box keeps the streamed lines, and an exception
    /// becomes a Fail result instead of propagating.
    /// </summary>
    public async Task<OperationResult?> ScanWindowsHealthAsync()
    {
        if (!CanRunWindowsScanHealth)
            return null;

        BeginWindowsOperation("DISM ScanHealth", "Der Windows-Komponentenspeicher wird vollständig auf Beschädigungen geprüft...");

        try
        {
            var result = await _windowsRepair.ScanHealthAsync(CreateWindowsProgress());
            WindowsRepairStatusText = FormatResult(result);
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("DISM ScanHealth in der UI fehlgeschlagen.", ex, "UI");
            WindowsRepairStatusText = "DISM ScanHealth fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("DISM ScanHealth fehlgeschlagen.", ex.Message);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    public async Task<OperationResult?> RestoreWindowsHealthAsync()
    {
        if (!CanRunWindowsRestoreHealth)
            return null;

        BeginWindowsOperation("DISM RestoreHealth", "Windows-Komponentenspeicher wird geprüft und repariert...");

        try
        {
            var result = await _windowsRepair.RestoreHealthAsync(CreateWindowsProgress());
            WindowsRepairStatusText = FormatResult(result);
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("DISM RestoreHealth in der UI fehlgeschlagen.", ex, "UI");
            WindowsRepairStatusText = "DISM RestoreHealth fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("DISM RestoreHealth fehlgeschlagen.", ex.Message, true);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    public async Task<OperationResult?> RunWindowsSfcAsync()
    {
        if (!CanRunWindowsSfc)
            return null;

        BeginWindowsOperation("SFC /scannow", "Geschützte Windows-Systemdateien werden geprüft und bei Bedarf repariert...");

        try
        {
            var result = await _windowsRepair.RunSfcAsync(CreateWindowsProgress());
            WindowsRepairStatusText = FormatResult(result);
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("SFC /scannow in der UI fehlgeschlagen.", ex, "UI");
            WindowsRepairStatusText = "SFC /scannow fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("SFC /scannow fehlgeschlagen.", ex.Message, true);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    public async Task<OperationResult?> CleanupWindowsComponentStoreAsync()
    {
        if (!CanCleanupWindowsComponentStore)
            return null;

        BeginWindowsOperation("Komponentenspeicher bereinigen", "Überholte Windows-Komponenten werden mit DISM bereinigt...");

        try
        {
            var result = await _windowsRepair.CleanupComponentStoreAsync(CreateWindowsProgress());
            WindowsRepairStatusText = FormatResult(result);
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Komponentenspeicher-Bereinigung in der UI fehlgeschlagen.", ex, "UI");
            WindowsRepairStatusText = "Komponentenspeicher-Bereinigung fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("Komponentenspeicher-Bereinigung fehlgeschlagen.", ex.Message);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Checks an ISO/WIM/ESD file and remembers the recommended image index. A blank path or a
    /// disabled state returns null before any state changes.
    /// </summary>
    public async Task<WindowsRepairSourceReport?> AnalyzeWindowsRepairSourceAsync(string sourcePath)
    {
        if (!CanSelectWindowsRepairSource || string.IsNullOrWhiteSpace(sourcePath))
            return null;

        BeginWindowsOperation("Reparaturquelle prüfen", "ISO/WIM/ESD wird auf Edition, Architektur, Build und Sprache geprüft...");
        // The in-place state is reset here explicitly because the path setter does nothing when
        // the same file is analyzed again.
        _windowsInPlaceReport = null;
        WindowsInPlaceStatusText = "Noch nicht geprüft. Für In-Place/Hardcore bitte 'Nur prüfen' verwenden.";
        WindowsInPlaceModeText = "Unbekannt";
        WindowsInPlaceSupportText = "Supportstatus noch nicht geprüft.";
        WindowsRepairSourcePath = sourcePath;
        WindowsRepairSourceStatusText = "Quelle wird geprüft...";
        // Clearing the index first keeps restore-from-source disabled until this analysis
        // succeeds; a failure leaves it null.
        WindowsRepairSourceIndex = null;

        try
        {
            var report = await _windowsRepair.AnalyzeRepairSourceAsync(sourcePath, CreateWindowsProgress());
            // The path from the report replaces the requested one. If the two differ, the setter
            // resets the in-place state once more.
            WindowsRepairSourcePath = report.SourcePath;
            WindowsRepairSourceIndex = report.RecommendedIndex;
            WindowsRepairSourceStatusText = report.Summary;
            WindowsRepairStatusText = report.Summary;
            WindowsOutputText = BuildSourceOutput(report);
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            UpdateWindowsRepairState();
            return report;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Reparaturquelle konnte in der UI nicht geprüft werden.", ex, "UI");
            WindowsRepairSourceIndex = null;
            WindowsRepairSourceStatusText = "Quelle ungeeignet oder nicht lesbar: " + ex.Message;
            WindowsRepairStatusText = WindowsRepairSourceStatusText;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return null;
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Repairs using the analyzed source. The pattern extracts the index from the nullable, and the
    /// path is read before the operation starts.
    /// </summary>
    public async Task<OperationResult?> RestoreWindowsFromSourceAsync()
    {
        if (!CanRestoreWindowsFromSource || WindowsRepairSourceIndex is not int index)
            return null;

        var sourcePath = WindowsRepairSourcePath;
        BeginWindowsOperation("DISM mit lokaler Quelle", "Windows-Komponentenspeicher wird mit der geprüften lokalen Quelle repariert...");

        try
        {
            var result = await _windowsRepair.RestoreHealthFromSourceAsync(sourcePath, index, CreateWindowsProgress());
            WindowsRepairStatusText = FormatResult(result);
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("DISM mit lokaler Quelle in der UI fehlgeschlagen.", ex, "UI");
            WindowsRepairStatusText = "DISM mit lokaler Quelle fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("DISM mit lokaler Quelle fehlgeschlagen.", ex.Message, true);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Stores the rollback report, which alone decides whether rollback may start. A failure clears
    /// the report, so the start flag drops when EndWindowsOperation recomputes the flags.
    /// </summary>
    public async Task<WindowsRollbackReport?> DiagnoseWindowsRollbackAsync()
    {
        if (!CanCheckWindowsRollback)
            return null;

        BeginWindowsOperation("Windows-Rollback prüfen", "Vorherige Windows-Installation und Rollback-Fenster werden geprüft...");

        try
        {
            var report = await _windowsRepair.DiagnoseRollbackAsync(CreateWindowsProgress());
            _windowsRollbackReport = report;
            WindowsRollbackStatusText = report.Summary;
            WindowsRepairStatusText = report.Summary;
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            UpdateWindowsRepairState();
            return report;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Rollback-Diagnose in der UI fehlgeschlagen.", ex, "UI");
            _windowsRollbackReport = null;
            WindowsRollbackStatusText = "Rollback-Prüfung fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return null;
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Starts the rollback when the stored report allows it. The result message is also shown in
    /// the rollback status line.
    /// </summary>
    public async Task<OperationResult?> InitiateWindowsRollbackAsync()
    {
        if (!CanStartWindowsRollback)
            return null;

        BeginWindowsOperation("Windows-Rollback", "Snapshot und Treiber werden gesichert; danach wird das Windows-Rollback vorbereitet...");

        try
        {
            var result = await _windowsRepair.InitiateRollbackAsync(CreateWindowsProgress());
            WindowsRepairStatusText = FormatResult(result);
            WindowsRollbackStatusText = result.Message;
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Rollback in der UI fehlgeschlagen.", ex, "UI");
            WindowsRollbackStatusText = "Rollback fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("Windows-Rollback fehlgeschlagen.", ex.Message, true);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Runs the setup compatibility check for the current source path, which CanCheckWindowsInPlace
    /// requires to be an existing .iso file. The stored report then decides whether an automatic
    /// in-place repair or an interactive downgrade may start.
    /// </summary>
    public async Task<WindowsInPlacePreflightReport?> AnalyzeWindowsInPlaceAsync()
    {
        if (!CanCheckWindowsInPlace)
            return null;

        IsWindowsInPlaceCheckBusy = true;
        BeginWindowsOperation(
            "In-Place / Hardcore – Nur prüfen",
            "Bitte warten – Windows-Setup wird geprüft. Es wird nichts installiert...");

        WindowsInPlaceStatusText = "Bitte warten – Windows-Setup führt den Kompatibilitätsscan aus. Je nach Rechner und ISO kann das einige Minuten dauern.";

        // Yields once, so the busy state and wait texts set above can be processed by the UI
        // before the long check begins. When called on the UI thread, the rest continues on that
        // same context.
        await Task.Yield();

        try
        {
            var report = await _windowsRepair.AnalyzeInPlaceSourceAsync(WindowsRepairSourcePath, CreateWindowsProgress());
            _windowsInPlaceReport = report;
            WindowsInPlaceStatusText = report.Summary;
            WindowsInPlaceModeText = report.ModeText;
            WindowsInPlaceSupportText = report.SupportText;
            WindowsRepairStatusText = report.Summary;
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            UpdateWindowsRepairState();
            return report;
        }
        catch (Exception ex)
        {
            _logger.Error("In-Place-Kompatibilitätsprüfung in der UI fehlgeschlagen.", ex, "UI");
            _windowsInPlaceReport = null;
            WindowsInPlaceStatusText = "In-Place-Prüfung fehlgeschlagen: " + ex.Message;
            WindowsInPlaceModeText = "Nicht freigegeben";
            WindowsInPlaceSupportText = "Supportstatus konnte nicht bewertet werden.";
            AppendWindowsOutput("FEHLER: " + ex.Message);
            // Recomputed after the report is cleared, so both start flags drop even before
            // EndWindowsOperation runs.
            UpdateWindowsRepairState();
            return null;
        }
        finally
        {
            IsWindowsInPlaceCheckBusy = false;
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Starts the repair with the image index from the preflight report, not
    /// WindowsRepairSourceIndex, so the image the preflight checked is the one passed to the
    /// service.
    /// </summary>
    public async Task<OperationResult?> StartWindowsInPlaceAsync()
    {
        if (!CanStartWindowsInPlace || _windowsInPlaceReport is null)
            return null;

        BeginWindowsOperation("In-Place / Hardcore-Reparatur", "Windows Setup wird erneut geprüft, Treiber werden gesichert und die Reparatur bis zum ersten Neustart vorbereitet...");

        try
        {
            var result = await _windowsRepair.StartInPlaceRepairAsync(
                WindowsRepairSourcePath,
                _windowsInPlaceReport.ImageIndex,
                CreateWindowsProgress());

            WindowsRepairStatusText = FormatResult(result);
            WindowsInPlaceStatusText = result.Message;
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("In-Place-/Hardcore-Reparatur in der UI fehlgeschlagen.", ex, "UI");
            WindowsInPlaceStatusText = "In-Place-Reparatur fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("In-Place-Reparatur fehlgeschlagen.", ex.Message, true);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Uses the same preflight report and image index as the in-place start, but needs
    /// CanStartInteractiveDowngrade instead.
    /// </summary>
    public async Task<OperationResult?> StartWindowsDowngradeAsync()
    {
        if (!CanStartWindowsDowngrade || _windowsInPlaceReport is null)
            return null;

        BeginWindowsOperation("Interaktiver Windows-Downgrade", "Snapshot und Treiber werden gesichert; anschließend wird Windows Setup interaktiv geöffnet...");

        try
        {
            var result = await _windowsRepair.StartInteractiveDowngradeAsync(
                WindowsRepairSourcePath,
                _windowsInPlaceReport.ImageIndex,
                CreateWindowsProgress());

            WindowsRepairStatusText = FormatResult(result);
            WindowsInPlaceStatusText = result.Message;
            WindowsRepairProgress = 100;
            IsWindowsRepairProgressIndeterminate = false;
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Downgrade in der UI fehlgeschlagen.", ex, "UI");
            WindowsInPlaceStatusText = "Downgrade fehlgeschlagen: " + ex.Message;
            AppendWindowsOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("Windows-Downgrade fehlgeschlagen.", ex.Message, true);
        }
        finally
        {
            EndWindowsOperation();
        }
    }

    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context current at construction, so when
    /// created on the UI thread its callbacks update bound properties there. A null percent leaves
    /// the bar as it is; the first percent makes it determinate.
    /// </summary>
    private IProgress<WindowsRepairProgress> CreateWindowsProgress()
    {
        return new Progress<WindowsRepairProgress>(update =>
        {
            WindowsRepairPhase = update.Phase;
            if (update.Percent is { } percent)
            {
                WindowsRepairProgress = percent;
                IsWindowsRepairProgressIndeterminate = false;
            }

            if (!string.IsNullOrWhiteSpace(update.OutputLine))
                AppendWindowsOutput(update.OutputLine);
        });
    }

    /// <summary>
    /// Setting busy first disables every Windows repair and Windows Update action. The bar is then
    /// reset to 0 and indeterminate, and the output is replaced by a timestamped header such as
    /// "[14:03:12] SFC /scannow".
    /// </summary>
    private void BeginWindowsOperation(string phase, string status)
    {
        IsWindowsRepairBusy = true;
        WindowsRepairPhase = phase;
        WindowsRepairStatusText = status;
        WindowsRepairProgress = 0;
        IsWindowsRepairProgressIndeterminate = true;
        WindowsOutputText = $"[{DateTime.Now:HH:mm:ss}] {phase}\n";
    }

    /// <summary>
    /// Clearing busy recomputes both sections' flags, which picks up reports stored during the run.
    /// The bar is made determinate in case no percentage ever arrived.
    /// </summary>
    private void EndWindowsOperation()
    {
        IsWindowsRepairBusy = false;

        if (IsWindowsRepairProgressIndeterminate)
            IsWindowsRepairProgressIndeterminate = false;
    }

    /// <summary>
    /// Appends one trailing-trimmed line and keeps only the last 40000 characters. Example: 39,990
    /// existing characters plus a 20-character line give 40,010, so the first 10 characters are
    /// dropped, possibly in the middle of a line.
    /// </summary>
    private void AppendWindowsOutput(string line)
    {
        var output = WindowsOutputText + line.TrimEnd() + Environment.NewLine;

        if (output.Length > 40000)
            output = output[^40000..];

        WindowsOutputText = output;
    }

    private static string BuildHealthOutput(WindowsHealthReport report)
    {
        return
            "=== DISM CheckHealth ===" + Environment.NewLine +
            report.CheckHealthOutput.Trim() + Environment.NewLine + Environment.NewLine +
            "=== DISM AnalyzeComponentStore ===" + Environment.NewLine +
            report.AnalyzeComponentStoreOutput.Trim();
    }

    /// <summary>
    /// Lists each image with its fields, showing "-" for a null edition, architecture, version or
    /// language, followed by a PASSEND or NICHT PASSEND line.
    /// </summary>
    private static string BuildSourceOutput(WindowsRepairSourceReport report)
    {
        var lines = new List<string>
        {
            "Quelle: " + report.SourcePath,
            "Typ: " + report.SourceType,
            "Abbilddatei: " + report.ImageFileName,
            "",
            report.Summary,
            ""
        };

        foreach (var image in report.Images)
        {
            lines.Add($"Index {image.Index}: {image.Name}");
            lines.Add($"  Edition: {image.Edition ?? "-"} | Architektur: {image.Architecture ?? "-"} | Version: {image.Version ?? "-"} | Sprache: {image.Language ?? "-"}");
            lines.Add("  " + (image.IsCompatible ? "PASSEND" : "NICHT PASSEND") + ": " + image.CompatibilityText);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Every flag needs admin rights and both Windows sections idle. Source restore also needs an
    /// index and an existing file; the in-place check needs an existing file whose extension is
    /// .iso in any letter case; the start flags need the stored reports. File.Exists runs on each
    /// recomputation, so a deleted source disables its actions at the next update.
    /// </summary>
    private void UpdateWindowsRepairState()
    {
        var idle = _privileges.IsAdministrator && !IsWindowsRepairBusy && !IsWindowsUpdateBusy;
        CanRunWindowsDiagnosis = idle;
        CanRunWindowsScanHealth = idle;
        CanRunWindowsRestoreHealth = idle;
        CanRunWindowsSfc = idle;
        CanCleanupWindowsComponentStore = idle;
        CanSelectWindowsRepairSource = idle;
        CanRestoreWindowsFromSource = idle && WindowsRepairSourceIndex.HasValue && File.Exists(WindowsRepairSourcePath);
        CanCheckWindowsRollback = idle;
        CanStartWindowsRollback = idle && _windowsRollbackReport?.Available == true;
        CanCheckWindowsInPlace = idle && File.Exists(WindowsRepairSourcePath) && Path.GetExtension(WindowsRepairSourcePath).Equals(".iso", StringComparison.OrdinalIgnoreCase);
        CanStartWindowsInPlace = idle && _windowsInPlaceReport?.CanStartAutomaticRepair == true;
        CanStartWindowsDowngrade = idle && _windowsInPlaceReport?.CanStartInteractiveDowngrade == true;
    }

    /// <summary>
    /// Mirror of IsWindowsRepairBusy. A change updates both sections because they share one idle
    /// rule.
    /// </summary>
    public bool IsWindowsUpdateBusy
    {
        get => _isWindowsUpdateBusy;
        private set
        {
            if (SetProperty(ref _isWindowsUpdateBusy, value))
            {
                UpdateWindowsUpdateState();
                UpdateWindowsRepairState();
            }
        }
    }

    public double WindowsUpdateProgress
    {
        get => _windowsUpdateProgress;
        private set => SetProperty(ref _windowsUpdateProgress, value);
    }

    public bool IsWindowsUpdateProgressIndeterminate
    {
        get => _isWindowsUpdateProgressIndeterminate;
        private set => SetProperty(ref _isWindowsUpdateProgressIndeterminate, value);
    }

    public string WindowsUpdatePhase
    {
        get => _windowsUpdatePhase;
        private set => SetProperty(ref _windowsUpdatePhase, value);
    }

    public string WindowsUpdateStatusText
    {
        get => _windowsUpdateStatusText;
        private set => SetProperty(ref _windowsUpdateStatusText, value);
    }

    public string WindowsUpdateHealthText
    {
        get => _windowsUpdateHealthText;
        private set => SetProperty(ref _windowsUpdateHealthText, value);
    }

    public string WindowsUpdateOutputText
    {
        get => _windowsUpdateOutputText;
        private set => SetProperty(ref _windowsUpdateOutputText, value);
    }

    public bool CanDiagnoseWindowsUpdate
    {
        get => _canDiagnoseWindowsUpdate;
        private set => SetProperty(ref _canDiagnoseWindowsUpdate, value);
    }

    public bool CanRestartWindowsUpdateServices
    {
        get => _canRestartWindowsUpdateServices;
        private set => SetProperty(ref _canRestartWindowsUpdateServices, value);
    }

    public bool CanResetWindowsUpdateCache
    {
        get => _canResetWindowsUpdateCache;
        private set => SetProperty(ref _canResetWindowsUpdateCache, value);
    }

    private void InitializeWindowsUpdateRepair()
    {
        UpdateWindowsUpdateState();
    }

    /// <summary>
    /// Runs the update diagnosis. On success the output box is replaced by the report details; a
    /// failure returns null and appends the error.
    /// </summary>
    public async Task<WindowsUpdateHealthReport?> DiagnoseWindowsUpdateAsync()
    {
        if (!CanDiagnoseWindowsUpdate)
            return null;

        BeginWindowsUpdateOperation("Windows Update prüfen", "Update-Dienste und Cachezustand werden analysiert...");

        try
        {
            var report = await _windowsUpdateRepair.DiagnoseAsync(CreateWindowsUpdateProgress());
            WindowsUpdateHealthText = report.StateText;
            WindowsUpdateStatusText = report.Summary;
            WindowsUpdateOutputText = report.Details;
            WindowsUpdateProgress = 100;
            IsWindowsUpdateProgressIndeterminate = false;
            return report;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Update-Diagnose in der UI fehlgeschlagen.", ex, "UI");
            WindowsUpdateHealthText = "Rot – Diagnose fehlgeschlagen";
            WindowsUpdateStatusText = "Windows-Update-Diagnose fehlgeschlagen: " + ex.Message;
            AppendWindowsUpdateOutput("FEHLER: " + ex.Message);
            return null;
        }
        finally
        {
            EndWindowsUpdateOperation();
        }
    }

    /// <summary>
    /// After a successful restart, the diagnosis runs again so health and output show the state
    /// after the repair, while the status line keeps the repair result.
    /// </summary>
    public async Task<OperationResult?> RestartWindowsUpdateServicesAsync()
    {
        if (!CanRestartWindowsUpdateServices)
            return null;

        BeginWindowsUpdateOperation(
            "Update-Dienste neu starten",
            "BITS, Windows Update und Kryptografiedienste werden kontrolliert neu gestartet...");

        try
        {
            var result = await _windowsUpdateRepair.RestartServicesAsync(CreateWindowsUpdateProgress());
            WindowsUpdateStatusText = FormatResult(result);
            WindowsUpdateProgress = 100;
            IsWindowsUpdateProgressIndeterminate = false;
            // Runs while still busy, so no other Windows action can start between the repair and
            // the refresh.
            await RefreshWindowsUpdateDiagnosisAfterRepairAsync();
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Neustart der Windows-Update-Dienste in der UI fehlgeschlagen.", ex, "UI");
            WindowsUpdateStatusText = "Update-Dienste konnten nicht neu gestartet werden: " + ex.Message;
            AppendWindowsUpdateOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("Update-Dienste konnten nicht neu gestartet werden.", ex.Message);
        }
        finally
        {
            EndWindowsUpdateOperation();
        }
    }

    public async Task<OperationResult?> ResetWindowsUpdateCacheAsync()
    {
        if (!CanResetWindowsUpdateCache)
            return null;

        BeginWindowsUpdateOperation(
            "Update-Cache neu aufbauen",
            "SoftwareDistribution und catroot2 werden kontrolliert zurückgesetzt...");

        try
        {
            var result = await _windowsUpdateRepair.ResetUpdateCacheAsync(CreateWindowsUpdateProgress());
            WindowsUpdateStatusText = FormatResult(result);
            WindowsUpdateProgress = 100;
            IsWindowsUpdateProgressIndeterminate = false;
            await RefreshWindowsUpdateDiagnosisAfterRepairAsync();
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Windows-Update-Cache-Reset in der UI fehlgeschlagen.", ex, "UI");
            WindowsUpdateStatusText = "Update-Cache konnte nicht neu aufgebaut werden: " + ex.Message;
            AppendWindowsUpdateOutput("FEHLER: " + ex.Message);
            return OperationResult.Fail("Windows-Update-Cache konnte nicht neu aufgebaut werden.", ex.Message, true);
        }
        finally
        {
            EndWindowsUpdateOperation();
        }
    }

    /// <summary>
    /// Same mapping as CreateWindowsProgress, but it writes to the Windows Update phase, progress
    /// and output.
    /// </summary>
    private IProgress<WindowsRepairProgress> CreateWindowsUpdateProgress()
    {
        return new Progress<WindowsRepairProgress>(update =>
        {
            WindowsUpdatePhase = update.Phase;

            if (update.Percent is { } percent)
            {
                WindowsUpdateProgress = percent;
                IsWindowsUpdateProgressIndeterminate = false;
            }

            if (!string.IsNullOrWhiteSpace(update.OutputLine))
                AppendWindowsUpdateOutput(update.OutputLine);
        });
    }

    private void BeginWindowsUpdateOperation(string phase, string status)
    {
        IsWindowsUpdateBusy = true;
        WindowsUpdatePhase = phase;
        WindowsUpdateStatusText = status;
        WindowsUpdateProgress = 0;
        IsWindowsUpdateProgressIndeterminate = true;
        WindowsUpdateOutputText = $"[{DateTime.Now:HH:mm:ss}] {phase}{Environment.NewLine}";
    }

    /// <summary>
    /// Unlike EndWindowsOperation, the indeterminate flag is cleared without a check; the effect is
    /// the same because SetProperty ignores an unchanged value.
    /// </summary>
    private void EndWindowsUpdateOperation()
    {
        IsWindowsUpdateBusy = false;
        IsWindowsUpdateProgressIndeterminate = false;
    }

    /// <summary>
    /// Same tail trimming as AppendWindowsOutput, with a cap of 30000 characters.
    /// </summary>
    private void AppendWindowsUpdateOutput(string line)
    {
        var output = WindowsUpdateOutputText + line.TrimEnd() + Environment.NewLine;

        if (output.Length > 30000)
            output = output[^30000..];

        WindowsUpdateOutputText = output;
    }

    /// <summary>
    /// Refreshes health and details with a null progress argument, so no lines are streamed, and
    /// the details replace the output shown during the repair. Any exception is caught and ignored,
    /// leaving the repair status and the previous output in place.
    /// </summary>
    private async Task RefreshWindowsUpdateDiagnosisAfterRepairAsync()
    {
        try
        {
            var diagnosis = await _windowsUpdateRepair.DiagnoseAsync(null);
            WindowsUpdateHealthText = diagnosis.StateText;
            WindowsUpdateOutputText = diagnosis.Details;
        }
        catch
        {
            // Die eigentliche Update-Cache-Reparatur muss auch dann ehrlich
            // als Erfolg angezeigt werden, wenn nur die anschließende Analyse
            // vorübergehend fehlschlägt.
        }
    }

    /// <summary>
    /// Same idle rule as UpdateWindowsRepairState: admin rights and neither Windows section busy.
    /// </summary>
    private void UpdateWindowsUpdateState()
    {
        var idle = _privileges.IsAdministrator &&
                   !IsWindowsUpdateBusy &&
                   !IsWindowsRepairBusy;

        CanDiagnoseWindowsUpdate = idle;
        CanRestartWindowsUpdateServices = idle;
        CanResetWindowsUpdateCache = idle;
    }
}
