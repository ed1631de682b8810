/*
 * Describes the outcome of an operation as a state plus a message, optional details and a flag for
 * available rollback, with factory methods for the common states.
 */
namespace MiWinMa.Core.Results;

public enum OperationState
{
    Success,
    Warning,
    Failed,
    Cancelled,
    RequiresRestart,
    /// <summary>
    /// Nothing was done, for example nothing to restore or an action that was only started.
    /// </summary>
    Skipped
}

public sealed record OperationResult(OperationState State, string Message, string? Details = null, bool RollbackAvailable = false)
{
    /// <summary>
    /// A required restart counts as success; Warning, Failed, Cancelled and Skipped do not.
    /// </summary>
    public bool IsSuccess => State is OperationState.Success or OperationState.RequiresRestart;

    public static OperationResult Ok(string message, string? details = null) => new(OperationState.Success, message, details);
    /// <summary>
    /// Unlike the other factories, Restart defaults rollback availability to true; Ok and Warn
    /// always report none.
    /// </summary>
    public static OperationResult Restart(string message, string? details = null, bool rollbackAvailable = true) => new(OperationState.RequiresRestart, message, details, rollbackAvailable);
    public static OperationResult Warn(string message, string? details = null) => new(OperationState.Warning, message, details);
    public static OperationResult Fail(string message, string? details = null, bool rollbackAvailable = false) => new(OperationState.Failed, message, details, rollbackAvailable);
}
