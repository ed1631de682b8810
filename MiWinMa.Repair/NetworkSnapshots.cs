/*
 * Bundles one export: when it was made, an action text, an optional target adapter given by id and
 * name, and the lists of adapters and Windows network profiles.
 */
namespace MiWinMa.Repair;

/// <summary>
/// Export document holding adapter and profile state.
/// </summary>
public sealed class NetworkSnapshotDocument
{
    /// <summary>
    /// Takes the local time and offset at construction unless an initializer sets a value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public string Action { get; init; } = string.Empty;
    public string? TargetAdapterId { get; init; }
    public string? TargetAdapterName { get; init; }
    public IReadOnlyList<NetworkAdapterInfo> Adapters { get; init; } = Array.Empty<NetworkAdapterInfo>();
    public IReadOnlyList<NetworkProfileSnapshot> Profiles { get; init; } = Array.Empty<NetworkProfileSnapshot>();
}

/// <summary>
/// Windows network profile row.
/// </summary>
public sealed class NetworkProfileSnapshot
{
    public string ProfileGuid { get; init; } = string.Empty;
    public string ProfileName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Null means no category was recorded.
    /// </summary>
    public int? Category { get; init; }
}
