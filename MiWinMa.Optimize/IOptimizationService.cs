using MiWinMa.Core.Results;

namespace MiWinMa.Optimize;

/// <summary>
/// The three reversible jobs of the Optimize page: startup entries, optional Windows features
/// ("Tiny") and power/display profiles. Each change is backed up first; each restore undoes the
/// last change of its job and answers Skipped when there is none.
/// </summary>
public interface IOptimizationService
{
    /// <summary>
    /// Active entries of the Run keys, the Startup folders and third-party logon/boot tasks.
    /// </summary>
    Task<IReadOnlyList<StartupOptimizationItem>> AnalyzeStartupAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disables the given unprotected entries; protected ones are left alone.
    /// </summary>
    Task<OperationResult> DisableStartupAsync(IReadOnlyCollection<StartupOptimizationItem> items, CancellationToken cancellationToken = default);

    Task<OperationResult> RestoreLastStartupAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The offered features that are currently enabled.
    /// </summary>
    Task<IReadOnlyList<OptionalFeatureItem>> AnalyzeOptionalFeaturesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disables the features with DISM, never with /Remove, so they can be enabled again.
    /// </summary>
    Task<OperationResult> DisableOptionalFeaturesAsync(IReadOnlyCollection<OptionalFeatureItem> features, CancellationToken cancellationToken = default);

    Task<OperationResult> RestoreLastTinyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The active power scheme and exactly one profile per OptimizationProfileKind.
    /// </summary>
    Task<OptimizationProfileState> AnalyzeProfilesAsync(CancellationToken cancellationToken = default);

    Task<OperationResult> ApplyProfileAsync(OptimizationProfileKind kind, CancellationToken cancellationToken = default);

    Task<OperationResult> RestoreLastProfileAsync(CancellationToken cancellationToken = default);
}
