using System.Diagnostics;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Devices;

/// <summary>
/// Lists the stored (not present) PnP devices of every class, grouped into physical devices as the
/// USB inventory groups them, and removes the members of safe groups with pnputil /remove-device.
/// </summary>
public sealed class UnusedHardwareService(
    IPrivilegeService privileges,
    ITransactionService transactions,
    AppPaths paths,
    IAppLogger logger) : IUnusedHardwareService
{
    private readonly PnpChangeRunner _runner = new(transactions, paths, logger);

    public async Task<UnusedHardwareInventoryResult> AnalyzeAsync(CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var groups = BuildGroups(await PnpDevices.ReadAllAsync(cancellationToken));
            return new UnusedHardwareInventoryResult(groups, groups.Sum(x => x.FunctionCount), watch.Elapsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.Error("Analyse unbenutzter Hardware fehlgeschlagen.", ex, "Devices");
            return new UnusedHardwareInventoryResult([], 0, watch.Elapsed, ex.Message);
        }
    }

    public async Task<OperationResult> RemoveSafeGroupsAsync(IReadOnlyCollection<string> groupIds, CancellationToken cancellationToken = default)
    {
        if (!privileges.IsAdministrator)
            return OperationResult.Fail("Das Entfernen unbenutzter Hardware benötigt Administratorrechte.");

        var requested = groupIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var analysis = await AnalyzeAsync(cancellationToken);
        if (!analysis.Success)
            return OperationResult.Fail("Die erneute Prüfung ist fehlgeschlagen. Es wurde nichts entfernt.", analysis.Error);

        var selected = analysis.Groups.Where(x => requested.Contains(x.GroupId) && x.CanSafeCleanup).ToList();
        if (selected.Count == 0)
            return OperationResult.Warn("Keine der ausgewählten Gerätegruppen ist für die sichere Entfernung freigegeben.");

        var members = selected.SelectMany(x => x.Members).ToList();
        var commands = PnpDevices.ChildrenFirst(members.Select(x => (x.InstanceId, x.ParentInstanceId)))
            .Select(id => new[] { "/remove-device", id }).ToList();
        return await _runner.RunAsync(
            "Unbenutzte Hardware entfernen",
            "unused-hardware",
            selected,
            commands,
            $"{members.Count} Funktion(en) aus {selected.Count} Gerätegruppe(n) entfernt, {requested.Count - selected.Count} übersprungen. Treiberpakete bleiben im DriverStore.",
            cancellationToken);
    }

    /// <summary>
    /// Groups all devices, so that a stored function of a device that is still connected lands in
    /// that device's group (protected); only groups with stored functions are kept, with just those.
    /// </summary>
    internal static IReadOnlyList<UnusedHardwareGroup> BuildGroups(IReadOnlyList<UsbDeviceInfo> devices) =>
        UsbDeviceGrouping.Build(devices)
            .Where(x => x.Members.Any(m => !m.IsPresent))
            .Select(x => new UnusedHardwareGroup(
                x.GroupId,
                x.ContainerId,
                x.Name,
                x.Manufacturer,
                x.Members.Where(m => !m.IsPresent).Select(ToInfo).ToList(),
                // Both safety enums are Safe, Review, Protected in that order.
                (UnusedHardwareSafety)x.CleanupSafety,
                x.CleanupReason))
            .ToList();

    private static UnusedHardwareDeviceInfo ToInfo(UsbDeviceInfo x) => new(
        x.Name, x.DeviceDescription, x.Manufacturer, x.ClassName, x.ClassGuid, x.InstanceId, x.ParentInstanceId,
        x.ContainerId, x.EnumeratorName, x.Service, x.DriverProvider, x.DriverVersion, x.DriverDate, x.InfPath,
        x.HardwareIds, x.UpperFilters, x.LowerFilters, (UnusedHardwareSafety)x.CleanupSafety, x.CleanupReason);
}
