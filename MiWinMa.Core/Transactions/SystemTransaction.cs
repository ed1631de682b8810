/*
 * Holds the mutable data of a transaction and its steps, with defaults so that a new instance
 * starts as Prepared with a fresh id and current timestamps.
 */
using MiWinMa.Core.Security;

namespace MiWinMa.Core.Transactions;

public sealed class TransactionStep
{
    public string Module { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public RiskLevel Risk { get; set; } = RiskLevel.Green;
    /// <summary>
    /// Keys are compared case-insensitively, so rollback entries that differ only in casing
    /// collide; assigning a new dictionary replaces this comparer.
    /// </summary>
    public Dictionary<string, string> RollbackData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SystemTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public TransactionStatus Status { get; set; } = TransactionStatus.Prepared;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public List<TransactionStep> Steps { get; set; } = [];
    public int BootAttempts { get; set; }
    public bool TechnicalBootCheckPassed { get; set; }
    public bool UserConfirmed { get; set; }
    public string? LastMessage { get; set; }
}
