/*
 * Bundles unused hardware functions into one group whose own rating decides cleanup. It derives
 * the function count, a label, a class summary and one search string from the members.
 */
namespace MiWinMa.Devices;

public sealed record UnusedHardwareGroup(
    string GroupId,
    string ContainerId,
    string Name,
    string Manufacturer,
    IReadOnlyList<UnusedHardwareDeviceInfo> Members,
    UnusedHardwareSafety Safety,
    string SafetyReason)
{
    public int FunctionCount => Members.Count;

    /// <summary>
    /// Only a green group qualifies; Review and Protected both block safe cleanup, and the members'
    /// own ratings are not consulted.
    /// </summary>
    public bool CanSafeCleanup => Safety == UnusedHardwareSafety.Safe;

    public string FunctionText => FunctionCount == 1
        ? "1 Funktion"
        : $"{FunctionCount} Funktionen";

    public string SafetyText => Safety switch
    {
        UnusedHardwareSafety.Safe => "Grün – entfernen",
        UnusedHardwareSafety.Review => "Orange – prüfen",
        _ => "Rot – geschützt"
    };

    public string ClassSummary
    {
        get
        {
            // Drops blank class names and merges names differing only in case, keeping the first,
            // then sorts them, so members Mouse, mouse and HID give "HID, Mouse".
            var values = Members
                .Select(x => x.ClassName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return values.Count == 0 ? "-" : string.Join(", ", values);
        }
    }

    public string SearchText => string.Join(" ", Members.SelectMany(x =>
        new[]
        {
            x.Name,
            x.DeviceDescription,
            x.Manufacturer,
            x.ClassName,
            x.InstanceId,
            x.EnumeratorName,
            x.Service,
            x.DriverProvider,
            x.InfPath,
            x.SafetyReason,
            string.Join(" ", x.HardwareIds)
        }));
}
