using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Results;
using MiWinMa.Recovery;

namespace MiWinMa.Tests.Recovery;

public sealed class SafetyBackupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("miwinma-backup-").FullName;

    [Fact]
    public async Task TransactionsBackupIsListedVerifiedAndALostFileIsReported()
    {
        var paths = new AppPaths();
        var logger = new FileLogger(paths);
        logger.Info("Sicherheitsbackup-Test", "Tests");
        var transactions = new FileTransactionService(paths, logger);
        var recovery = new RecoveryService(paths, logger, transactions, new BootSafetyService(transactions));

        var created = await recovery.CreateSafetyBackupAsync(_root, new SafetyBackupOptions(false, false, false, true, false));
        Assert.Equal(OperationState.Success, created.State);

        var backup = Assert.Single(await recovery.ListBackupsAsync(_root));
        Assert.True(backup.HasTransactionBackup);
        Assert.False(backup.HasDriverBackup || backup.HasRegistryBackup || backup.HasConfigurationBackup || backup.HasRestorePointRecord);
        Assert.True(backup.FileCount > 0);

        Assert.Equal(OperationState.Success, (await recovery.VerifyBackupAsync(backup.Folder)).State);

        File.Delete(Directory.EnumerateFiles(backup.Folder, "*.log", SearchOption.AllDirectories).First());
        var verified = await recovery.VerifyBackupAsync(backup.Folder);
        Assert.Equal(OperationState.Failed, verified.State);
        Assert.Contains("MiWinMa-Transaktionen & Logs", verified.Details);
    }

    public void Dispose() => Directory.Delete(_root, true);
}
