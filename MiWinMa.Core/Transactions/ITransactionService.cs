/*
 * Defines the lifecycle states of a system transaction and the asynchronous operations that create
 * one, record its steps and move it through completion, reboot, boot check, user confirmation or
 * rollback.
 */
namespace MiWinMa.Core.Transactions;

public enum TransactionStatus
{
    Prepared,
    Completed,
    PendingReboot,
    BootObserved,
    AwaitingUserConfirmation,
    Confirmed,
    RollbackRequested,
    RolledBack,
    Failed
}

public interface ITransactionService
{
    /// <summary>
    /// Each method after CreateAsync addresses a transaction by the Id that CreateAsync returned
    /// and yields a transaction object; only GetAsync can yield null.
    /// </summary>
    Task<SystemTransaction> CreateAsync(string title, CancellationToken cancellationToken = default);
    Task<SystemTransaction> AddStepAsync(Guid id, TransactionStep step, CancellationToken cancellationToken = default);
    Task<SystemTransaction> CompleteAsync(Guid id, string? message = null, CancellationToken cancellationToken = default);
    Task<SystemTransaction> FailAsync(Guid id, string message, CancellationToken cancellationToken = default);
    Task<SystemTransaction> MarkPendingRebootAsync(Guid id, string? message = null, CancellationToken cancellationToken = default);
    Task<SystemTransaction> MarkBootObservedAsync(Guid id, bool technicalCheckPassed, CancellationToken cancellationToken = default);
    Task<SystemTransaction> ConfirmByUserAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Requesting a rollback and recording that it was done are separate calls, which matches the
    /// separate RollbackRequested and RolledBack states.
    /// </summary>
    Task<SystemTransaction> RequestRollbackAsync(Guid id, string reason, CancellationToken cancellationToken = default);
    Task<SystemTransaction> MarkRolledBackAsync(Guid id, string? message = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SystemTransaction>> GetOpenTransactionsAsync(CancellationToken cancellationToken = default);
    Task<SystemTransaction?> GetAsync(Guid id, CancellationToken cancellationToken = default);
}
