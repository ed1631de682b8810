/*
 * Describes one unused hardware function as an immutable record of its device, driver and filter
 * details, plus a three-level removal rating with its reason. Two computed properties turn the
 * rating and the driver fields into display text.
 */
namespace MiWinMa.Devices;

public sealed record UnusedHardwareDeviceInfo(
    string Name,
    string DeviceDescription,
    string Manufacturer,
    string ClassName,
    string ClassGuid,
    string InstanceId,
    string ParentInstanceId,
    string ContainerId,
    string EnumeratorName,
    string Service,
    string DriverProvider,
    string DriverVersion,
    string DriverDate,
    string InfPath,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> UpperFilters,
    IReadOnlyList<string> LowerFilters,
    UnusedHardwareSafety Safety,
    string SafetyReason)
{
    /// <summary>
    /// Maps each rating to a German colour label; any value other than Safe or Review, including an
    /// undefined cast, falls to the protected red text.
    /// </summary>
    public string SafetyText => Safety switch
    {
        UnusedHardwareSafety.Safe => "Grün – kann entfernt werden",
        UnusedHardwareSafety.Review => "Orange – prüfen",
        _ => "Rot – geschützt"
    };

    public string DriverText
    {
        get
        {
            var values = new List<string>();

            if (!string.IsNullOrWhiteSpace(DriverProvider))
            {
                values.Add(DriverProvider);
            }

            if (!string.IsNullOrWhiteSpace(DriverVersion))
            {
                values.Add(DriverVersion);
            }

            if (!string.IsNullOrWhiteSpace(DriverDate))
            {
                values.Add(DriverDate);
            }

            if (!string.IsNullOrWhiteSpace(InfPath))
            {
                values.Add(InfPath);
            }

            // Joins only the non-blank fields, in provider, version, date, INF order: a provider
            // and version alone give "provider · version", and all blank yields a dash.
            return values.Count == 0 ? "-" : string.Join(" · ", values);
        }
    }
}

/// <summary>
/// Whether an unused device may be removed: Safe (green), Review (orange) or Protected (red).
/// </summary>
public enum UnusedHardwareSafety
{
    Safe,
    Review,
    Protected
}
