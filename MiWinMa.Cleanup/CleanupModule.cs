/*
 * Defines the cleanup module's identity and the data exchanged with a registry cleanup service: an
 * analysis returns RegistryCleanupItem records, and a clean call takes item ID strings and reports
 * removed, skipped and failed counts with an optional backup path.
 */
using MiWinMa.Core.Modules;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;

namespace MiWinMa.Cleanup;

public sealed class CleanupModule : IMiWinMaModule
{
    /// <summary>
    /// Fixed lowercase key; DisplayName and Description hold German user-facing text.
    /// </summary>
    public string Id => "cleanup";

    public string DisplayName => "Bereinigen";

    public string Description =>
        "Temporäre Dateien, definierte Windows-/Browser-Caches sowie konservativ erkannte Registry-Altlasten analysieren und kontrolliert bereinigen.";
}

/// <summary>
/// ValueName is the only nullable location field.
/// </summary>
public sealed record RegistryCleanupItem(
    string Id,
    string Name,
    string Category,
    string Location,
    string Reason,
    RiskLevel Risk,
    bool RequiresAdministrator,
    bool DefaultSelected,
    RegistryCleanupKind Kind,
    string Hive,
    string View,
    string KeyPath,
    string? ValueName,
    string DisplayValue);

public sealed record RegistryCleanupAnalysisResult(
    bool Success,
    IReadOnlyList<RegistryCleanupItem> Items,
    TimeSpan Duration,
    string? Error = null)
{
    /// <summary>
    /// Both counts are recomputed from Items on every access, and other risk levels fall into
    /// neither; two Green items and one Orange give 2 and 1.
    /// </summary>
    public int GreenCount => Items.Count(x => x.Risk == RiskLevel.Green);

    public int OrangeCount => Items.Count(x => x.Risk == RiskLevel.Orange);
}

/// <summary>
/// Where an orphaned registry entry lives; decides how it is checked again and deleted.
/// </summary>
public enum RegistryCleanupKind
{
    StartupValue,
    AppPathKey,
    UninstallKey,
    CompatibilityLayerValue,
    CompatibilityAssistantValue,
    MuiCacheValue,
    StartupApprovedValue,
    RegisteredApplicationValue,
    ApplicationRegistrationKey
}

public sealed record RegistryCleanupExecutionResult(
    OperationResult Result,
    int RemovedCount,
    int SkippedCount,
    int FailedCount,
    string? BackupPath);

public interface IRegistryCleanupService
{
    Task<RegistryCleanupAnalysisResult> AnalyzeAsync(CancellationToken cancellationToken = default);
    Task<RegistryCleanupExecutionResult> CleanAsync(IReadOnlyCollection<string> itemIds, CancellationToken cancellationToken = default);
}
