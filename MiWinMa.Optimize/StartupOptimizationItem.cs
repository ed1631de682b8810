using MiWinMa.Core.Security;

namespace MiWinMa.Optimize;

/// <summary>
/// One startup entry from the registry, a startup folder or a scheduled task. The optional fields
/// default to null and only describe the source that SourceKind names.
/// </summary>
public sealed record StartupOptimizationItem(
    string Id,
    string Name,
    string Command,
    string Location,
    StartupSourceKind SourceKind,
    RiskLevel Risk,
    bool Recommended,
    bool Protected,
    string Recommendation,
    string? RegistryHive = null,
    string? RegistryView = null,
    string? RegistryPath = null,
    string? RegistryValueName = null,
    string? FilePath = null,
    string? TaskPath = null,
    string? TaskName = null);

/// <summary>
/// Where a startup entry comes from; each source fills its own optional fields of the item.
/// </summary>
public enum StartupSourceKind
{
    Registry,
    StartupFolder,
    ScheduledTask
}
