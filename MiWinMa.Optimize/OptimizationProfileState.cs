/*
 * Active power scheme id and name, both nullable, alongside the list of optimization profiles.
 */
namespace MiWinMa.Optimize;

public sealed record OptimizationProfileState(
    string? ActivePowerSchemeGuid,
    string? ActivePowerSchemeName,
    bool HighPerformanceAvailable,
    IReadOnlyList<OptimizationProfileInfo> Profiles);
