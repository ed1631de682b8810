using System.Text.Json;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Core.Transactions;
using MiWinMa.Recovery;

namespace MiWinMa.Tests.Recovery;

/// <summary>
/// The boot check behind a change that needs a restart, through the services as the program joins
/// them. Both cases live in one class so that they never observe each other's pending records.
/// </summary>
public sealed class TransactionLifecycleTests : IDisposable
{
    private readonly AppPaths _paths = new();
    private readonly FileTransactionService _transactions;
    private readonly BootSafetyService _bootSafety;
    private readonly RecoveryService _recovery;
    private readonly List<Guid> _created = [];

    public TransactionLifecycleTests()
    {
        var logger = new FileLogger(_paths);
        _transactions = new FileTransactionService(_paths, logger);
        _bootSafety = new BootSafetyService(_transactions);
        _recovery = new RecoveryService(_paths, logger, _transactions, _bootSafety);
    }

    [Fact]
    public async Task PendingChangeBecomesConfirmableAfterAPassingBootCheck()
    {
        var id = await CreatePendingChangeFromBeforeThisBootAsync();

        var observed = await _bootSafety.ObservePendingBootsAsync(_ => Task.FromResult(true));
        Assert.Contains(observed, x => x.Id == id);

        var listed = Assert.Single(await _recovery.RefreshTransactionsAsync(), x => x.Id == id);
        Assert.Equal(TransactionStatus.AwaitingUserConfirmation, listed.Status);
        Assert.True(listed.CanConfirm);

        var confirmed = await _recovery.ConfirmTransactionAsync(id);
        Assert.Equal(OperationState.Success, confirmed.State);
        var stored = await _transactions.GetAsync(id);
        Assert.Equal(TransactionStatus.Confirmed, stored!.Status);
        Assert.True(stored.UserConfirmed);
    }

    [Fact]
    public async Task ConfirmationIsRefusedWhileTheBootCheckHasNotPassed()
    {
        var id = await CreatePendingChangeFromBeforeThisBootAsync();

        await _bootSafety.ObservePendingBootsAsync(_ => Task.FromResult(false));

        var listed = Assert.Single(await _recovery.RefreshTransactionsAsync(), x => x.Id == id);
        Assert.False(listed.CanConfirm);
        Assert.True(listed.CanRequestRollback);

        var refused = await _recovery.ConfirmTransactionAsync(id);
        Assert.Equal(OperationState.Failed, refused.State);
        var stored = await _transactions.GetAsync(id);
        Assert.False(stored!.UserConfirmed);
        Assert.NotEqual(TransactionStatus.Confirmed, stored.Status);
    }

    [Fact]
    public async Task AChangeMarkedPendingInThisBootWaitsForARestart()
    {
        var transaction = await _transactions.CreateAsync("Test: Neustart ausstehend");
        _created.Add(transaction.Id);
        await _transactions.MarkPendingRebootAsync(transaction.Id, "wartet");

        var observed = await _bootSafety.ObservePendingBootsAsync(_ => Task.FromResult(true));

        Assert.DoesNotContain(observed, x => x.Id == transaction.Id);
        Assert.Equal(TransactionStatus.PendingReboot, (await _transactions.GetAsync(transaction.Id))!.Status);
    }

    /// <summary>
    /// Marks a change pending reboot, then dates the record back to before this boot, as a
    /// restart would leave it.
    /// </summary>
    private async Task<Guid> CreatePendingChangeFromBeforeThisBootAsync()
    {
        var transaction = await _transactions.CreateAsync("Test: Änderung mit Neustart");
        _created.Add(transaction.Id);
        await _transactions.MarkPendingRebootAsync(transaction.Id, "Neustart erforderlich");

        var path = TransactionPath(transaction.Id);
        var stored = JsonSerializer.Deserialize<SystemTransaction>(await File.ReadAllTextAsync(path))!;
        stored.UpdatedAt = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64) - TimeSpan.FromHours(1);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(stored));
        return transaction.Id;
    }

    private string TransactionPath(Guid id) => Path.Combine(_paths.Transactions, $"{id:N}.json");

    public void Dispose()
    {
        foreach (var id in _created) File.Delete(TransactionPath(id));
    }
}
