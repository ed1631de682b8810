using MiWinMa.Core.Results;
using MiWinMa.Core.Security;

namespace MiWinMa.Cleanup;

/// <summary>一种可清理对象，例如浏览器缓存或 VS Code 的 CachedData。</summary>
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

/// <summary>用户明确选择后执行的结果。</summary>
public sealed record SoftwareCleanupExecutionResult(
    OperationResult Result,
    long FreedBytes,
    int DeletedEntries,
    int SkippedEntries,
    string? ManifestPath = null);

/// <summary>只读扫描结果，用于确认页展示。</summary>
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
