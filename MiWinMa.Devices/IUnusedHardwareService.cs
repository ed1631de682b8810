using MiWinMa.Core.Results;

namespace MiWinMa.Devices;

/// <summary>
/// Finds PnP devices that are no longer present, grouped into physical devices, and removes the
/// safe ones. Driver packages stay in the DriverStore.
/// </summary>
public interface IUnusedHardwareService
{
    Task<UnusedHardwareInventoryResult> AnalyzeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the members of the given groups that a fresh analysis still finds safe; any other
    /// group is skipped.
    /// </summary>
    Task<OperationResult> RemoveSafeGroupsAsync(IReadOnlyCollection<string> groupIds, CancellationToken cancellationToken = default);
}
