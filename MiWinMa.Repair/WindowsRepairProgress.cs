/*
 * Carries a repair phase name, an optional percentage and an optional output line.
 */
namespace MiWinMa.Repair;

public sealed record WindowsRepairProgress(string Phase, double? Percent, string? OutputLine = null);
