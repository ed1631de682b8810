using MiWinMa.Core.Results;

namespace MiWinMa.Repair;

/// <summary>
/// Diagnoses and proposes narrow network repair operations.
/// </summary>
public interface INetworkRepairService
{
    /// <summary>
    /// Analyzes adapter configuration including DHCP and advertised DNS servers.
    /// </summary>
    Task<IReadOnlyList<NetworkAdapterInfo>> AnalyzeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Renews the lease for one DHCP-enabled adapter.
    /// </summary>
    Task<OperationResult> RenewDhcpAsync(string adapterId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Flushes the system DNS client cache.
    /// </summary>
    Task<OperationResult> RepairCachesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets Winsock catalog entries. A restart is normally required afterward.
    /// </summary>
    Task<OperationResult> ResetWinsockAsync(CancellationToken cancellationToken = default);
}
