using MiWinMa.Core.Results;

namespace MiWinMa.Devices;

/// <summary>
/// Repairs one physical USB device, addressed by its group id from the last scan. Each action scans
/// again and refuses what the page would not offer; driver packages always stay.
/// </summary>
public interface IUsbRepairService
{
    Task<OperationResult> RemoveDisconnectedGroupAsync(string groupId, CancellationToken cancellationToken = default);
    Task<OperationResult> ReenumerateUsbGroupAsync(string groupId, CancellationToken cancellationToken = default);
    Task<OperationResult> RestartPresentGroupAsync(string groupId, CancellationToken cancellationToken = default);
    Task<OperationResult> DeepReinstallGroupAsync(string groupId, CancellationToken cancellationToken = default);
    Task<OperationResult> RebuildParentHubAsync(string groupId, CancellationToken cancellationToken = default);
    Task<OperationResult> ResetHostControllerAsync(string groupId, CancellationToken cancellationToken = default);
}
