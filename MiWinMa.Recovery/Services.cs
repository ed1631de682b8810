/*
 * Keeps a record of each system change as one JSON file per transaction and moves it through a
 * status lifecycle, from pending reboot through boot observation and user confirmation to a final
 * state or rollback. BootSafetyService reads the open transactions, selects those marked
 * PendingReboot before the current Windows boot began, runs a caller-supplied check once and
 * stores that result on each of them. FileTransactionService performs every write as a
 * read-modify-write on the file under one semaphore, so two state changes in the same instance
 * cannot interleave. The backup option, manifest and component types only describe the contents of
 * a safety backup as data.
 */
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Recovery;

/// <summary>
/// Percent is nullable, so a phase can be reported without a known share of completion.
/// </summary>
public sealed record RecoveryProgress(string Phase, double? Percent, string Message);

public sealed class BootSafetyService(ITransactionService transactions)
{
    public async Task<IReadOnlyList<SystemTransaction>> ObservePendingBootsAsync(
        Func<CancellationToken, Task<bool>> technicalCheck,
        CancellationToken cancellationToken = default)
    {
        var open = await transactions.GetOpenTransactionsAsync(cancellationToken);
        // The boot start is derived as the current time minus the system uptime. With an uptime of
        // 3,600,000 ms, the boot began one hour ago: a record updated two hours ago qualifies,
        // while one updated ten minutes ago was marked pending during this boot and is skipped.
        var currentBootStartedAt = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        var candidates = open
            .Where(x => x.Status == TransactionStatus.PendingReboot
                        && x.UpdatedAt.ToUniversalTime() < currentBootStartedAt)
            .ToArray();

        // When there are no candidates, the technical check is never run.
        if (candidates.Length == 0) return candidates;

        // The check runs once, and its single result is recorded on every candidate.
        var passed = await technicalCheck(cancellationToken);
        // MarkBootObservedAsync moves each record out of PendingReboot, so a later call in the
        // same boot does not count it again.
        foreach (var transaction in candidates)
            await transactions.MarkBootObservedAsync(transaction.Id, passed, cancellationToken);

        return candidates;
    }
}

public sealed class FileTransactionService : ITransactionService
{
    /// <summary>
    /// Indented output keeps the files readable by hand, and case-insensitive names let files whose
    /// property casing differs still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _folder;
    private readonly IAppLogger _logger;
    /// <summary>
    /// One permit: every create and state change in this instance runs strictly one at a time,
    /// while plain reads through GetAsync and GetOpenTransactionsAsync do not take the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileTransactionService(AppPaths paths, IAppLogger logger)
    {
        _folder = paths.Transactions;
        _logger = logger;
    }

    public async Task<SystemTransaction> CreateAsync(string title, CancellationToken cancellationToken = default)
    {
        var transaction = new SystemTransaction { Title = title };
        // The file is written before the log entry, so by the time the transaction is returned it
        // can already be loaded by Id.
        await SaveAsync(transaction, cancellationToken);
        _logger.Info($"Transaktion angelegt: {transaction.Id} – {title}", "Recovery");
        return transaction;
    }

    public Task<SystemTransaction> AddStepAsync(Guid id, TransactionStep step, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx => tx.Steps.Add(step), cancellationToken);

    public Task<SystemTransaction> CompleteAsync(Guid id, string? message = null, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            tx.Status = TransactionStatus.Completed;
            tx.LastMessage = message ?? "Aktion ohne Neustart erfolgreich abgeschlossen.";
        }, cancellationToken);

    public Task<SystemTransaction> FailAsync(Guid id, string message, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            tx.Status = TransactionStatus.Failed;
            tx.LastMessage = message;
        }, cancellationToken);

    public Task<SystemTransaction> MarkPendingRebootAsync(Guid id, string? message = null, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            tx.Status = TransactionStatus.PendingReboot;
            tx.LastMessage = message;
        }, cancellationToken);

    public Task<SystemTransaction> MarkBootObservedAsync(Guid id, bool technicalCheckPassed, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            // Every observation counts as one boot attempt. The status leaves
            // PendingReboot, so the same record is not observed again unless it is
            // marked pending once more.
            tx.BootAttempts++;
            tx.TechnicalBootCheckPassed = technicalCheckPassed;
            tx.Status = technicalCheckPassed
                ? TransactionStatus.AwaitingUserConfirmation
                : TransactionStatus.BootObserved;
            tx.LastMessage = technicalCheckPassed
                ? "Technische Startprüfung bestanden. Benutzerbestätigung steht aus."
                : "Windows-Start wurde beobachtet, technische Prüfung aber nicht vollständig bestanden.";
        }, cancellationToken);

    public Task<SystemTransaction> ConfirmByUserAsync(Guid id, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            // Throwing inside the mutation stops MutateAsync before UpdatedAt is set and before
            // the write, so a rejected confirmation leaves the stored file unchanged.
            if (!tx.TechnicalBootCheckPassed)
                throw new InvalidOperationException("Benutzerbestätigung ist erst nach bestandener technischer Startprüfung zulässig.");
            tx.UserConfirmed = true;
            tx.Status = TransactionStatus.Confirmed;
            tx.LastMessage = "Systemstart technisch geprüft und vom Benutzer bestätigt.";
        }, cancellationToken);

    public Task<SystemTransaction> RequestRollbackAsync(Guid id, string reason, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            tx.Status = TransactionStatus.RollbackRequested;
            tx.LastMessage = reason;
        }, cancellationToken);

    public Task<SystemTransaction> MarkRolledBackAsync(Guid id, string? message = null, CancellationToken cancellationToken = default)
        => MutateAsync(id, tx =>
        {
            tx.Status = TransactionStatus.RolledBack;
            tx.LastMessage = message ?? "Änderung wurde zurückgesetzt.";
        }, cancellationToken);

    public async Task<IReadOnlyList<SystemTransaction>> GetOpenTransactionsAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<SystemTransaction>();
        // Every call reads and parses each file in the folder, so the cost grows with the number
        // of stored transactions, including finished ones.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var transaction = await ReadFileAsync(file, cancellationToken);
            // Files that cannot be read or parsed are skipped. Completed, Confirmed and RolledBack
            // are final, while Failed, BootObserved and RollbackRequested stay open.
            if (transaction is not null && transaction.Status is not TransactionStatus.Completed and not TransactionStatus.Confirmed and not TransactionStatus.RolledBack)
                result.Add(transaction);
        }
        // The newest change comes first, ordered by the instant in UpdatedAt.
        return result.OrderByDescending(x => x.UpdatedAt).ToArray();
    }

    public async Task<SystemTransaction?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var path = GetPath(id);
        // A missing file and an unreadable file both give null to the caller.
        return File.Exists(path) ? await ReadFileAsync(path, cancellationToken) : null;
    }

    /// <summary>
    /// Loads the current file, applies the change in memory, stamps UpdatedAt and writes the result
    /// back, all while holding the gate. An unknown Id raises FileNotFoundException, and an
    /// exception from the mutation propagates after the gate has been released.
    /// </summary>
    private async Task<SystemTransaction> MutateAsync(Guid id, Action<SystemTransaction> mutation, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var transaction = await GetAsync(id, cancellationToken)
                              ?? throw new FileNotFoundException($"Transaktion {id} wurde nicht gefunden.");
            mutation(transaction);
            // The local time carries its offset, so comparing it with the UTC boot start in
            // BootSafetyService still compares actual instants.
            transaction.UpdatedAt = DateTimeOffset.Now;
            await WriteUnlockedAsync(transaction, cancellationToken);
            return transaction;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveAsync(SystemTransaction transaction, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try { await WriteUnlockedAsync(transaction, cancellationToken); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The full JSON goes to a .tmp file next to the target and then replaces the target in one
    /// move. An interrupted write therefore leaves the previous file in place and only a stray .tmp
    /// behind.
    /// </summary>
    private async Task WriteUnlockedAsync(SystemTransaction transaction, CancellationToken cancellationToken)
    {
        var path = GetPath(transaction.Id);
        var temp = path + ".tmp";
        var json = JsonSerializer.Serialize(transaction, JsonOptions);
        await File.WriteAllTextAsync(temp, json, cancellationToken);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Any exception, including cancellation and invalid JSON, becomes null, so callers cannot tell
    /// a damaged file from a cancelled read.
    /// </summary>
    private static async Task<SystemTransaction?> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            return JsonSerializer.Deserialize<SystemTransaction>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each Id maps to exactly one file name.
    /// </summary>
    private string GetPath(Guid id) => Path.Combine(_folder, $"{id:N}.json");
}

public sealed record SafetyBackupOptions(
    bool Drivers,
    bool Registry,
    bool WindowsConfiguration,
    bool Transactions,
    bool RestorePoint);

/// <summary>
/// Each new manifest starts with a fresh Id, the local creation time, the machine name and the
/// status InProgress, while the Windows product, version and build stay empty until they are filled
/// in.
/// </summary>
public sealed class SafetyBackupManifest
{
    public string Format { get; set; } = "MiWinMa-SafetyBackup-v1";
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public string ComputerName { get; set; } = Environment.MachineName;
    public string WindowsProduct { get; set; } = string.Empty;
    public string WindowsVersion { get; set; } = string.Empty;
    public string WindowsBuild { get; set; } = string.Empty;
    /// <summary>
    /// Only the bitness of the OS is checked, so any 64-bit Windows is recorded as x64.
    /// </summary>
    public string Architecture { get; set; } = Environment.Is64BitOperatingSystem ? "x64" : "x86";
    public string Status { get; set; } = "InProgress";
    public string? Message { get; set; }
    public List<SafetyBackupComponent> Components { get; set; } = [];
}

/// <summary>
/// One part of a safety backup as the manifest records it; RelativePath is relative to the backup
/// folder and stays empty for parts without files of their own.
/// </summary>
public sealed class SafetyBackupComponent
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public string? Message { get; set; }
}
