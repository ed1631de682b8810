namespace MiWinMa.Software;

/// <summary>
/// Represents progress information during app removal operation
/// </summary>
public sealed record AppRemovalProgress(
    int Current,
    int Total,
    string AppName,
    string Stage
);
