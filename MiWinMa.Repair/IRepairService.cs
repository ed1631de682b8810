using MiWinMa.Core.Results;

namespace MiWinMa.Repair;

/// <summary>
/// Local Windows integrity repair. This service prepares commands/descriptions only.
/// The host owns UAC elevation, process launch, and process lifetime.
/// </summary>
public interface IRepairService
{
    /// <summary>
    /// Builds structured repair proposals from diagnostics without starting repair tools.
    /// </summary>
    Task<OperationResult> AnalyzeWindowsIntegrityAsync(CancellationToken cancellationToken = default);
}
