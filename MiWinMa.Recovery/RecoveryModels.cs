/*
 * Holds three immutable positional records for a safety backup, a recovery transaction and a boot
 * health check. They carry no logic, so the code that builds them decides what each string and
 * flag means.
 */
namespace MiWinMa.Recovery;

public sealed record SafetyBackupInfo(
    Guid Id,
    string Folder,
    DateTimeOffset CreatedAt,
    string ComputerName,
    string WindowsText,
    string Status,
    string StatusText,
    int FileCount,
    long TotalBytes,
    bool HasDriverBackup,
    bool HasRegistryBackup,
    bool HasConfigurationBackup,
    bool HasTransactionBackup,
    bool HasRestorePointRecord,
    string Message);

/// <summary>
/// Status uses the core transaction enum, while StatusText is a separate string that nothing here
/// keeps in step with it.
/// </summary>
public sealed record RecoveryTransactionInfo(
    Guid Id,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Title,
    MiWinMa.Core.Transactions.TransactionStatus Status,
    string StatusText,
    string Module,
    string Action,
    string RiskText,
    string LastMessage,
    bool CanConfirm,
    bool CanRequestRollback,
    bool AutomaticRollbackAvailable,
    string RecoveryHint);

public sealed record BootHealthResult(
    bool Passed,
    string Summary,
    string Details);
