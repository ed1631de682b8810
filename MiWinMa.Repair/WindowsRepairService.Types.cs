/*
 * Private records that carry intermediate data between the repair service's steps: captured
 * process output, a resolved repair source, image list entries, Windows identities and support
 * state.
 */
namespace MiWinMa.Repair;

public sealed partial class WindowsRepairService
{
    private sealed record ProcessResult(
        int ExitCode,
        string StdOut,
        string StdErr);

    /// <summary>
    /// The mounted flag is true only when this service mounted the ISO and therefore must dismount
    /// it.
    /// </summary>
    private sealed record LocalRepairSourceResolution(
        string OriginalPath,
        string ImagePath,
        string SourceType,
        bool MountedByMiWinMa);

    private sealed record WimIndexEntry(
        int Index,
        string Name);

    private sealed record CurrentWindowsIdentity(
        string DisplayName,
        string EditionId,
        string Architecture,
        string Build,
        string Language);

    private sealed record PreviousWindowsIdentity(
        string ProductName,
        string? DisplayVersion,
        string EditionId,
        string Build);

    private sealed record SupportInfo(
        WindowsSupportState State,
        DateTime? EndDate,
        string Text);
}
