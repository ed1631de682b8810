using MiWinMa.Core.Results;
using MiWinMa.Core.Security;

namespace MiWinMa.Cleanup;

/// <summary>One cleanable target, for example a browser cache or VS Code's CachedData.</summary>
public sealed record SoftwareCleanupTarget(
    string Id,
    string Name,
    string Category,
    string Description,
    RiskLevel Risk,
    bool RequiresAdministrator,
    bool DefaultSelected,
    long EstimatedBytes,
    int EntryCount);

/// <summary>Result of a run the user explicitly chose.</summary>
public sealed record SoftwareCleanupExecutionResult(
    OperationResult Result,
    long FreedBytes,
    int DeletedEntries,
    int SkippedEntries,
    string? ManifestPath = null);

/// <summary>Read-only scan result, shown on the confirmation page.</summary>
public sealed record SoftwareCleanupAnalysisResult(
    bool Success,
    IReadOnlyList<SoftwareCleanupTarget> Targets,
    TimeSpan Duration,
    string? Error = null)
{
    /// <summary>
    /// Recomputed on every read, not cached; an empty Targets gives 0. LINQ Sum runs checked, so
    /// totals beyond long range throw OverflowException.
    /// </summary>
    public long TotalBytes => Targets.Sum(x => x.EstimatedBytes);
    /// <summary>
    /// Same checked Sum over int: more than int.MaxValue entries in total throws instead of
    /// wrapping.
    /// </summary>
    public int TotalEntries => Targets.Sum(x => x.EntryCount);
}
