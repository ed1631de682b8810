/*
 * Describes one optimization profile of a given kind, whether it is available, and text about that
 * availability.
 */
namespace MiWinMa.Optimize;

public sealed record OptimizationProfileInfo(
    OptimizationProfileKind Kind,
    string Name,
    string Description,
    bool Available,
    string AvailabilityText);

public enum OptimizationProfileKind
{
    Standard,
    Performance,
    OfflineWork
}
