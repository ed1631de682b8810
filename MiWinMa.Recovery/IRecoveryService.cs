/*
 * Declares the recovery contract. It covers backups that are listed and created under a root
 * folder and verified or used for driver restore from one backup folder, restore points and system
 * images, transaction refresh, confirm and rollback, and a boot check. Every Task-returning member
 * takes an optional cancellation token.
 */
using MiWinMa.Core.Results;

namespace MiWinMa.Recovery;

public interface IRecoveryService
{
    /// <summary>
    /// The list and create methods take a root folder, while the verify and restore methods take
    /// one backup folder.
    /// </summary>
    string DefaultBackupRoot { get; }
    Task<IReadOnlyList<SafetyBackupInfo>> ListBackupsAsync(string backupRoot, CancellationToken cancellationToken = default);
    Task<OperationResult> CreateSafetyBackupAsync(string backupRoot, SafetyBackupOptions options, IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<OperationResult> VerifyBackupAsync(string backupFolder, IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<OperationResult> RestoreDriversAsync(string backupFolder, IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<OperationResult> CreateRestorePointAsync(IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<OperationResult> CreateSystemImageAsync(string selectedTargetPath, IProgress<RecoveryProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RecoveryTransactionInfo>> RefreshTransactionsAsync(CancellationToken cancellationToken = default);
    Task<BootHealthResult> RunTechnicalBootCheckAsync(CancellationToken cancellationToken = default);
    Task<OperationResult> ConfirmTransactionAsync(Guid transactionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Confirm and rollback name a transaction by its Guid, and rollback also carries a reason
    /// string from the caller.
    /// </summary>
    Task<OperationResult> RequestRollbackAsync(Guid transactionId, string reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// The Open methods run synchronously and report their outcome through OperationResult rather
    /// than a Task.
    /// </summary>
    OperationResult OpenBackupFolder(string path);
    OperationResult OpenSystemRestore();
    OperationResult OpenSystemProtection();
    OperationResult OpenRecoverySettings();
}
