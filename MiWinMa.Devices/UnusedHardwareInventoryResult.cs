namespace MiWinMa.Devices;

/// <summary>
/// The full result of an inventory run. The run counts as successful when <see cref="Error"/>
/// is null or blank.
/// </summary>
public sealed record UnusedHardwareInventoryResult(
    IReadOnlyList<UnusedHardwareGroup> Groups,
    int DisconnectedFunctionCount,
    TimeSpan Duration,
    string? Error = null)
{
    /// <summary>
    /// An error made only of whitespace still counts as success.
    /// </summary>
    public bool Success => string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// Counts by CanSafeCleanup rather than Safety, so the three counts need not add up to the
    /// group total; each is recounted on every read.
    /// </summary>
    public int SafeGroupCount => Groups.Count(x => x.CanSafeCleanup);

    public int ReviewGroupCount => Groups.Count(x => x.Safety == UnusedHardwareSafety.Review);

    public int ProtectedGroupCount => Groups.Count(x => x.Safety == UnusedHardwareSafety.Protected);
}
