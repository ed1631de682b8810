/*
 * Carries a USB inventory's device list, its duration and an optional error, with counts
 * recomputed from the list on every read.
 */
namespace MiWinMa.Devices;

public sealed record UsbInventoryResult(
	IReadOnlyList<UsbDeviceInfo> Devices,
	TimeSpan Duration,
	string? Error = null)
{
	/// <summary>
	/// A blank or whitespace-only Error still counts as success.
	/// </summary>
	public bool Success => string.IsNullOrWhiteSpace(Error);

	public int TotalCount => Devices.Count;

	public int PresentCount => Devices.Count(x => x.IsPresent);

	public int DisconnectedCount => Devices.Count(x => !x.IsPresent);

	/// <summary>
	/// Each device counts once, even when both problem conditions hold.
	/// </summary>
	public int ProblemCount => Devices.Count(x => x.HasProblem || x.ProblemCode != 0);

	public int SafeCleanupCount => Devices.Count(x => x.CanSafeCleanup);

	public int ReviewCount => Devices.Count(x => !x.IsPresent && x.CleanupSafety == UsbCleanupSafety.Review);
}
