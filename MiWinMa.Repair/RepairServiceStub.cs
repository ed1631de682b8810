/*
 * Meets IRepairService by returning an already completed task that holds a warning result; it does
 * no work and never reads the cancellation token.
 */
using MiWinMa.Core.Results;

namespace MiWinMa.Repair;

public sealed class RepairServiceStub : IRepairService
{
    public Task<OperationResult> AnalyzeWindowsIntegrityAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(OperationResult.Warn(
            "Reparaturaktionen sind im Architekturgrundgerüst noch schreibgeschützt."));
    }
}
