using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Devices;

internal enum UsbRepairAction
{
    RemoveDisconnected,
    Reenumerate,
    Restart,
    DeepReinstall,
    RebuildHub,
    ResetController
}

/// <summary>
/// What a fresh scan allows: a refusal text, or the group, the device acted on and the present
/// device to scan afterwards (empty: the whole tree).
/// </summary>
internal sealed record UsbRepairPlan(string? Refusal, UsbPhysicalDeviceGroup? Group = null, UsbDeviceInfo? Target = null, string ScanAt = "");

/// <summary>
/// The six USB actions through pnputil, each after a fresh scan and the same gates the Repair page
/// applies before it enables the action.
/// </summary>
public sealed class UsbRepairService(
    IUsbInventoryService inventory,
    IPrivilegeService privileges,
    ITransactionService transactions,
    AppPaths paths,
    IAppLogger logger) : IUsbRepairService
{
    private readonly PnpChangeRunner _runner = new(transactions, paths, logger);

    public Task<OperationResult> RemoveDisconnectedGroupAsync(string groupId, CancellationToken cancellationToken = default) =>
        RunAsync(UsbRepairAction.RemoveDisconnected, groupId, cancellationToken);

    public Task<OperationResult> ReenumerateUsbGroupAsync(string groupId, CancellationToken cancellationToken = default) =>
        RunAsync(UsbRepairAction.Reenumerate, groupId, cancellationToken);

    public Task<OperationResult> RestartPresentGroupAsync(string groupId, CancellationToken cancellationToken = default) =>
        RunAsync(UsbRepairAction.Restart, groupId, cancellationToken);

    public Task<OperationResult> DeepReinstallGroupAsync(string groupId, CancellationToken cancellationToken = default) =>
        RunAsync(UsbRepairAction.DeepReinstall, groupId, cancellationToken);

    public Task<OperationResult> RebuildParentHubAsync(string groupId, CancellationToken cancellationToken = default) =>
        RunAsync(UsbRepairAction.RebuildHub, groupId, cancellationToken);

    public Task<OperationResult> ResetHostControllerAsync(string groupId, CancellationToken cancellationToken = default) =>
        RunAsync(UsbRepairAction.ResetController, groupId, cancellationToken);

    private async Task<OperationResult> RunAsync(UsbRepairAction action, string groupId, CancellationToken cancellationToken)
    {
        if (!privileges.IsAdministrator)
            return OperationResult.Fail("USB-Reparatur benötigt Administratorrechte.");

        var scan = await inventory.ScanAsync(cancellationToken);
        if (!scan.Success)
            return OperationResult.Fail("Die erneute USB/PnP-Prüfung ist fehlgeschlagen. Es wurde nichts geändert.", scan.Error);

        var plan = Plan(action, groupId, scan.Devices);
        if (plan.Refusal is not null)
        {
            logger.Warning($"USB-Aktion {action} abgelehnt: {plan.Refusal}", "Devices");
            return OperationResult.Warn(plan.Refusal);
        }

        var group = plan.Group!;
        var target = plan.Target!;
        var removeGroup = PnpDevices.ChildrenFirst(group.Members.Select(x => (x.InstanceId, x.ParentInstanceId)))
            .Select(id => new[] { "/remove-device", id }).ToList();
        (string Title, List<string[]> Commands, string Done) step = action switch
        {
            UsbRepairAction.RemoveDisconnected => ("USB-Altgerät entfernen", removeGroup,
                $"Entfernt · {group.FunctionCount} Funktionen · Treiberpakete bleiben im DriverStore."),
            UsbRepairAction.Reenumerate => ("USB-Gerät neu erkennen", [PnpChangeRunner.Scan(plan.ScanAt)],
                $"Neuerkennung ausgeführt: {group.Name}"),
            UsbRepairAction.Restart => ("USB-Gerät neu starten", [["/disable-device", target.InstanceId], ["/enable-device", target.InstanceId]],
                $"Gerät neu gestartet: {group.Name}"),
            UsbRepairAction.DeepReinstall => ("USB-Gerät tief neu einrichten", [.. removeGroup, PnpChangeRunner.Scan(plan.ScanAt)],
                $"Gerät entfernt und neu erkannt: {group.Name} · DriverStore unverändert."),
            UsbRepairAction.RebuildHub => ("USB-Hub neu aufbauen", [["/remove-device", target.InstanceId], PnpChangeRunner.Scan(plan.ScanAt)],
                $"Hub neu aufgebaut: {target.Name}"),
            _ => ("USB-Hostcontroller zurücksetzen", [.. ExportOemDriver(target), ["/restart-device", target.InstanceId]],
                $"Hostcontroller neu gestartet: {target.Name}"),
        };

        // A restart or a scan leaves nothing to restore; the other actions remove or reset devices.
        var snapshot = action is UsbRepairAction.Reenumerate or UsbRepairAction.Restart
            ? null
            : new { Action = action.ToString(), Group = group, Target = target };
        return await _runner.RunAsync(step.Title, "usb-" + action.ToString().ToLowerInvariant(), snapshot, step.Commands, step.Done, cancellationToken);
    }

    /// <summary>
    /// A controller on a third-party (oem*.inf) driver has its package exported first; the
    /// package itself stays in the DriverStore.
    /// </summary>
    private List<string[]> ExportOemDriver(UsbDeviceInfo controller)
    {
        var inf = Path.GetFileName(controller.InfPath);
        if (!inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) return [];
        var folder = Directory.CreateDirectory(Path.Combine(paths.Drivers, $"UsbController-{DateTime.Now:yyyyMMdd-HHmmss}")).FullName;
        return [["/export-driver", inf, folder]];
    }

    internal static UsbRepairPlan Plan(UsbRepairAction action, string groupId, IReadOnlyList<UsbDeviceInfo> devices)
    {
        var group = UsbDeviceGrouping.Build(devices).FirstOrDefault(x => x.GroupId.Equals(groupId, StringComparison.OrdinalIgnoreCase));
        if (group is null)
            return new("Das physische Gerät wurde bei der erneuten Prüfung nicht mehr gefunden. Bitte neu analysieren.");

        var byId = PnpDevices.Index(devices);
        var primary = group.PrimaryDevice;
        bool Present(UsbDeviceInfo x, params UsbDeviceKind[] kinds) => x.IsPresent && kinds.Contains(x.Kind);
        string PresentParent(UsbDeviceInfo x) => PnpDevices.Ancestors(x, byId).FirstOrDefault(y => y.IsPresent)?.InstanceId ?? string.Empty;
        var controllerText = group.Members.Any(x => x.Kind == UsbDeviceKind.HostController)
            ? "USB-Hostcontroller werden nicht über die normalen Gerätefunktionen behandelt, sondern nur über die Deep-Repair-Stufe 3."
            : null;

        switch (action)
        {
            case UsbRepairAction.RemoveDisconnected:
                return new(group.CanSafeCleanup ? null
                    : group.IsPresent ? "Dieses physische Gerät ist aktuell vorhanden und deshalb von der Altgeräte-Löschung ausgeschlossen."
                    : group.CleanupReason, group, primary);
            case UsbRepairAction.Reenumerate:
                return new(controllerText, group, primary, PresentParent(primary));
            case UsbRepairAction.Restart:
                // A present keyboard, mouse or drive in the group, or anywhere below a hub, blocks
                // the direct disable/enable.
                var blocked = group.Members.Concat(primary.Kind == UsbDeviceKind.Hub ? PnpDevices.Descendants(primary, devices) : [])
                    .Any(x => Present(x, UsbDeviceKind.Hid, UsbDeviceKind.MassStorage));
                return new(controllerText
                    ?? (!group.IsPresent ? "Das physische Gerät ist getrennt. Neu starten lassen sich nur vorhandene Geräte; Zweig-Neuerkennung bleibt möglich."
                    : blocked ? "Aktive Maus/Tastatur bzw. aktiver USB-Datenträger: direktes Disable/Enable ist geschützt; Zweig-Neuerkennung bleibt möglich."
                    : null), group, primary);
            case UsbRepairAction.DeepReinstall:
                return new(group.CanDeepReinstall ? null : "Gerät tief neu einrichten: gesperrt – " + group.DeepReinstallReason,
                    group, primary, PresentParent(primary));
            case UsbRepairAction.RebuildHub:
                var hub = Present(primary, UsbDeviceKind.Hub) ? primary
                    : PnpDevices.Ancestors(primary, byId).TakeWhile(x => x.Kind != UsbDeviceKind.HostController).FirstOrDefault(x => Present(x, UsbDeviceKind.Hub));
                return new(primary.Kind == UsbDeviceKind.HostController ? "Hostcontroller bleibt geschützt. Deep Repair arbeitet nur unterhalb des Controllers."
                    : hub is null ? "Parent-Hub konnte aus der aktuellen PnP-Hierarchie nicht bestimmt werden."
                    : PnpDevices.Descendants(hub, devices).Any(PnpDevices.IsSensitivePresent) ? "Hub-Neuaufbau derzeit geschützt, weil am selben Hub schützenswerte aktive Geräte hängen."
                    : null, group, hub, hub is null ? string.Empty : PresentParent(hub));
            default:
                var controller = group.Members.OrderByDescending(x => x.IsPresent)
                    .SelectMany(x => PnpDevices.Ancestors(x, byId).Prepend(x))
                    .FirstOrDefault(x => Present(x, UsbDeviceKind.HostController));
                return new(controller is null ? "Für diese Auswahl konnte kein aktiver USB-Hostcontroller eindeutig bestimmt werden."
                    : PnpDevices.Descendants(controller, devices).Any(x => Present(x, UsbDeviceKind.MassStorage)) ? "Controller-Reset gesperrt: aktive USB-Datenträger zuerst sicher auswerfen und abziehen."
                    : null, group, controller);
        }
    }
}
