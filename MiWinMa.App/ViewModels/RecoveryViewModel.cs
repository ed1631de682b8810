/*
 * Drives the Backup & Recovery section. It loads safety backups from a chosen root folder and
 * recovery transactions through IRecoveryService, and exposes commands that create, verify, open
 * and restore backups, create restore points and system images, run a technical boot check, and
 * confirm or request a rollback of transactions. Most long operations follow the same steps: set
 * IsBusy, show a waiting phase, let the service report progress, write the result to StatusText,
 * show a message box, and clear IsBusy in finally. The IsBusy setter re-evaluates every command,
 * and all of them require !IsBusy, so the whole section is disabled while one operation runs.
 * Commands that change backups or transactions call RefreshAsync afterwards, which reloads both
 * lists and tries to keep the previous selection by Id.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;
using MiWinMa.Recovery;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// Holds UI state only. Every backup, restore, image and transaction operation is delegated to
/// IRecoveryService, and the results are turned into status text and message boxes.
/// </summary>
public sealed class RecoveryViewModel : SectionViewModel
{
    private readonly IRecoveryService _recovery;
    private readonly IAppLogger _logger;
    private bool _isBusy;
    /// <summary>
    /// Starts as the service's DefaultBackupRoot and changes only through SelectBackupRootAsync. It
    /// is the folder both listed and written to by the safety backup.
    /// </summary>
    private string _backupRoot;
    private string _phaseText = "Bereit";
    private string _statusText = "Sicherungen und Recovery-Status werden beim Öffnen aktualisiert.";
    private double _progressValue;
    private bool _isProgressIndeterminate;
    /// <summary>
    /// After each refresh this is re-resolved by Id against the reloaded list, so it always points
    /// at an instance inside Backups or is null.
    /// </summary>
    private SafetyBackupInfo? _selectedBackup;
    private RecoveryTransactionInfo? _selectedTransaction;
    /// <summary>
    /// All five backup options start as true, so CreateSafetyBackupCommand is enabled on first
    /// display.
    /// </summary>
    private bool _backupDrivers = true;
    private bool _backupRegistry = true;
    private bool _backupWindowsConfiguration = true;
    private bool _backupTransactions = true;
    private bool _createRestorePoint = true;
    /// <summary>
    /// Empty until a folder is picked, which keeps CreateSystemImageCommand disabled (its
    /// CanExecute rejects whitespace).
    /// </summary>
    private string _systemImageTarget = string.Empty;
    private string _bootCheckText = "Noch keine technische Startprüfung ausgeführt.";
    private string _transactionSummaryText = "Noch keine Transaktionen geladen.";
    /// <summary>
    /// Becomes true only after a refresh completes without exception. It is never reset to false.
    /// </summary>
    private bool _hasLoaded;

    public RecoveryViewModel(IRecoveryService recovery, IAppLogger logger)
        : base(
            "Backup & Recovery",
            "Sicherheitsbackups, Systemabbilder, Treiber-Recovery und kontrollierte Bestätigung nach Neustarts.")
    {
        _recovery = recovery;
        _logger = logger;
        _backupRoot = recovery.DefaultBackupRoot;

        // CanExecute lambdas are only re-read when NotifyCanExecuteChanged is raised, which is why
        // the setters of IsBusy, the selections, the option flags and SystemImageTarget raise it
        // for the commands that read them.
        RefreshCommand = new AsyncRelayCommand(async () => await RefreshAsync(), () => !IsBusy);
        SelectBackupRootCommand = new AsyncRelayCommand(async () => await SelectBackupRootAsync(), () => !IsBusy);
        CreateSafetyBackupCommand = new AsyncRelayCommand(async () => await CreateSafetyBackupAsync(), () => !IsBusy && HasAnyBackupOption);
        VerifySelectedBackupCommand = new AsyncRelayCommand(async () => await VerifySelectedBackupAsync(), () => !IsBusy && SelectedBackup is not null);
        OpenSelectedBackupCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenSelectedBackup, () => !IsBusy && SelectedBackup is not null);
        // With no selection the null-conditional yields null, and null == true is false, so the
        // command stays disabled.
        RestoreDriversCommand = new AsyncRelayCommand(async () => await RestoreDriversAsync(), () => !IsBusy && SelectedBackup?.HasDriverBackup == true);
        CreateRestorePointCommand = new AsyncRelayCommand(async () => await CreateRestorePointAsync(), () => !IsBusy);
        // These three calls are synchronous and return an OperationResult directly. A Skipped
        // result produces no dialog.
        OpenSystemRestoreCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ShowResult(_recovery.OpenSystemRestore(), "Systemwiederherstellung"), () => !IsBusy);
        OpenSystemProtectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ShowResult(_recovery.OpenSystemProtection(), "Systemschutz"), () => !IsBusy);
        OpenRecoverySettingsCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ShowResult(_recovery.OpenRecoverySettings(), "Windows-Recovery"), () => !IsBusy);
        SelectSystemImageTargetCommand = new AsyncRelayCommand(async () => await SelectSystemImageTargetAsync(), () => !IsBusy);
        CreateSystemImageCommand = new AsyncRelayCommand(async () => await CreateSystemImageAsync(), () => !IsBusy && !string.IsNullOrWhiteSpace(SystemImageTarget));
        RunBootCheckCommand = new AsyncRelayCommand(async () => await RunBootCheckAsync(), () => !IsBusy);
        // Whether a transaction can be confirmed or rolled back comes from flags on the
        // transaction itself, not from its Status.
        ConfirmSelectedTransactionCommand = new AsyncRelayCommand(async () => await ConfirmSelectedTransactionAsync(), () => !IsBusy && SelectedTransaction?.CanConfirm == true);
        RequestRollbackCommand = new AsyncRelayCommand(async () => await RequestRollbackAsync(), () => !IsBusy && SelectedTransaction?.CanRequestRollback == true);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand SelectBackupRootCommand { get; }
    public IAsyncRelayCommand CreateSafetyBackupCommand { get; }
    public IAsyncRelayCommand VerifySelectedBackupCommand { get; }
    public IRelayCommand OpenSelectedBackupCommand { get; }
    public IAsyncRelayCommand RestoreDriversCommand { get; }
    public IAsyncRelayCommand CreateRestorePointCommand { get; }
    public IRelayCommand OpenSystemRestoreCommand { get; }
    public IRelayCommand OpenSystemProtectionCommand { get; }
    public IRelayCommand OpenRecoverySettingsCommand { get; }
    public IAsyncRelayCommand SelectSystemImageTargetCommand { get; }
    public IAsyncRelayCommand CreateSystemImageCommand { get; }
    public IAsyncRelayCommand RunBootCheckCommand { get; }
    public IAsyncRelayCommand ConfirmSelectedTransactionCommand { get; }
    public IAsyncRelayCommand RequestRollbackCommand { get; }

    /// <summary>
    /// Both collections are cleared and refilled in place by RefreshAsync, so bound views keep the
    /// same instance.
    /// </summary>
    public ObservableCollection<SafetyBackupInfo> Backups { get; } = new();
    public ObservableCollection<RecoveryTransactionInfo> Transactions { get; } = new();

    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns true only when the value actually changes, so command states are
            // re-evaluated once per busy/idle flip.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommandState();
            }
        }
    }

    public string BackupRoot
    {
        get => _backupRoot;
        private set => SetProperty(ref _backupRoot, value);
    }

    public string PhaseText
    {
        get => _phaseText;
        private set => SetProperty(ref _phaseText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    public bool BackupDrivers
    {
        get => _backupDrivers;
        set
        {
            if (SetProperty(ref _backupDrivers, value))
            {
                NotifyBackupOptionsChanged();
            }
        }
    }

    public bool BackupRegistry
    {
        get => _backupRegistry;
        set
        {
            if (SetProperty(ref _backupRegistry, value))
            {
                NotifyBackupOptionsChanged();
            }
        }
    }

    public bool BackupWindowsConfiguration
    {
        get => _backupWindowsConfiguration;
        set
        {
            if (SetProperty(ref _backupWindowsConfiguration, value))
            {
                NotifyBackupOptionsChanged();
            }
        }
    }

    public bool BackupTransactions
    {
        get => _backupTransactions;
        set
        {
            if (SetProperty(ref _backupTransactions, value))
            {
                NotifyBackupOptionsChanged();
            }
        }
    }

    public bool CreateRestorePoint
    {
        get => _createRestorePoint;
        set
        {
            if (SetProperty(ref _createRestorePoint, value))
            {
                NotifyBackupOptionsChanged();
            }
        }
    }

    /// <summary>
    /// Computed on each read. It is false only when all five options are off, which disables the
    /// safety backup command.
    /// </summary>
    public bool HasAnyBackupOption
        => BackupDrivers || BackupRegistry || BackupWindowsConfiguration || BackupTransactions || CreateRestorePoint;

    public SafetyBackupInfo? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            // Only these three commands read SelectedBackup in their CanExecute.
            if (SetProperty(ref _selectedBackup, value))
            {
                VerifySelectedBackupCommand.NotifyCanExecuteChanged();
                OpenSelectedBackupCommand.NotifyCanExecuteChanged();
                RestoreDriversCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public RecoveryTransactionInfo? SelectedTransaction
    {
        get => _selectedTransaction;
        set
        {
            if (SetProperty(ref _selectedTransaction, value))
            {
                ConfirmSelectedTransactionCommand.NotifyCanExecuteChanged();
                RequestRollbackCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string SystemImageTarget
    {
        get => _systemImageTarget;
        // Set only from the folder dialog in SelectSystemImageTargetAsync.
        private set
        {
            if (SetProperty(ref _systemImageTarget, value))
            {
                CreateSystemImageCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string BootCheckText
    {
        get => _bootCheckText;
        private set => SetProperty(ref _bootCheckText, value);
    }

    public string TransactionSummaryText
    {
        get => _transactionSummaryText;
        private set => SetProperty(ref _transactionSummaryText, value);
    }

    private async Task RefreshAsync()
    {
        // Callers such as CreateSafetyBackupAsync invoke this after their finally has cleared
        // IsBusy. While another operation is running, the refresh is skipped entirely.
        if (IsBusy)
        {
            return;
        }

        // The Ids are captured before the lists are replaced so the same entries can be reselected
        // among the new instances.
        var selectedBackupId = SelectedBackup?.Id;
        var selectedTransactionId = SelectedTransaction?.Id;

        IsBusy = true;
        SetWaiting("Backup & Recovery aktualisieren", "Sicherungen und Transaktionen werden eingelesen …");

        try
        {
            // Both loads are started before awaiting so they run concurrently. If either throws,
            // the lists are not cleared yet and keep their old contents.
            var backupTask = _recovery.ListBackupsAsync(BackupRoot);
            var transactionTask = _recovery.RefreshTransactionsAsync();
            await Task.WhenAll(backupTask, transactionTask);

            Backups.Clear();
            foreach (var backup in await backupTask)
            {
                Backups.Add(backup);
            }

            // A missing or removed Id falls back to the first backup. For an empty list,
            // SelectedBackup becomes null.
            SelectedBackup = selectedBackupId is null
                ? Backups.FirstOrDefault()
                : Backups.FirstOrDefault(x => x.Id == selectedBackupId) ?? Backups.FirstOrDefault();

            Transactions.Clear();
            foreach (var transaction in await transactionTask)
            {
                Transactions.Add(transaction);
            }

            SelectedTransaction = selectedTransactionId is null
                ? Transactions.FirstOrDefault()
                : Transactions.FirstOrDefault(x => x.Id == selectedTransactionId) ?? Transactions.FirstOrDefault();

            // A transaction counts as open unless it is Completed, Confirmed, RolledBack or Failed.
            // Any new status value is therefore counted as pending until it is added to this list.
            var pending = Transactions.Count(x => x.Status is not (Core.Transactions.TransactionStatus.Completed
                or Core.Transactions.TransactionStatus.Confirmed
                or Core.Transactions.TransactionStatus.RolledBack
                or Core.Transactions.TransactionStatus.Failed));
            // For example, 5 transactions of which 2 are not in a final status give "5
            // Transaktion(en) · 2 offen bzw. zu prüfen.".
            TransactionSummaryText = $"{Transactions.Count} Transaktion(en) · {pending} offen bzw. zu prüfen.";
            StatusText = $"{Backups.Count} Sicherheitsbackup(s) gefunden. {TransactionSummaryText}";
            PhaseText = "Bereit";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
            HasLoaded = true;
        }
        catch (Exception ex)
        {
            // On failure HasLoaded stays unchanged and ProgressValue keeps the 0 set by
            // SetWaiting.
            _logger.Error("Backup & Recovery konnte nicht aktualisiert werden.", ex, "Recovery.UI");
            StatusText = "Backup & Recovery konnte nicht vollständig aktualisiert werden: " + ex.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
        }
        finally
        {
            // Runs on success and failure alike, so the commands are always re-enabled.
            IsBusy = false;
        }
    }

    private async Task SelectBackupRootAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "MiWinMa – Zielordner für Sicherheitsbackups auswählen",
            Multiselect = false,
            InitialDirectory = Directory.Exists(BackupRoot) ? BackupRoot : null,
        };

        // ShowDialog returns a nullable bool. Anything but true leaves BackupRoot and the lists
        // unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        BackupRoot = dialog.FolderName;
        // Clearing the selection makes the following refresh pick the first backup in the new
        // folder instead of searching for an Id from the old one.
        SelectedBackup = null;
        await RefreshAsync();
    }

    private async Task CreateSafetyBackupAsync()
    {
        IsBusy = true;
        SetWaiting("Sicherheitsbackup", "Bitte warten – MiWinMa erstellt das Sicherheitsbackup …");

        try
        {
            var progress = CreateProgressReporter();
            // The options are built from the five flags at the moment of the call, in constructor
            // order.
            var result = await _recovery.CreateSafetyBackupAsync(BackupRoot, new SafetyBackupOptions(
                    BackupDrivers,
                    BackupRegistry,
                    BackupWindowsConfiguration,
                    BackupTransactions,
                    CreateRestorePoint),
                progress);

            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Sicherheitsbackup");
        }
        catch (OperationCanceledException)
        {
            StatusText = "Sicherheitsbackup wurde abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger.Error("Sicherheitsbackup fehlgeschlagen.", ex, "Recovery.UI");
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Sicherheitsbackup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The bar stops animating. ProgressValue keeps the last percentage reported.
            IsBusy = false;
            IsProgressIndeterminate = false;
        }

        // The refresh comes after finally because RefreshAsync returns immediately while IsBusy is
        // true. It also runs after a failure or cancellation.
        await RefreshAsync();
    }

    private async Task VerifySelectedBackupAsync()
    {
        if (SelectedBackup is null)
        {
            return;
        }

        IsBusy = true;
        SetWaiting("Backup prüfen", "Bitte warten – Backupstruktur wird geprüft …");

        try
        {
            var progress = CreateProgressReporter();
            // The backup is addressed by its folder. No refresh follows a verification.
            var result = await _recovery.VerifyBackupAsync(SelectedBackup.Folder, progress);
            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Backup prüfen");
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Backup prüfen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            IsProgressIndeterminate = false;
        }
    }

    private void OpenSelectedBackup()
    {
        if (SelectedBackup is null)
        {
            return;
        }

        // Opening the folder is synchronous and does not set IsBusy.
        ShowResult(_recovery.OpenBackupFolder(SelectedBackup.Folder), "MiWinMa – Backup");
    }

    private async Task RestoreDriversAsync()
    {
        if (SelectedBackup is null)
        {
            return;
        }

        // The confirmation is asked before any state changes. Answering No leaves busy flag, texts
        // and progress untouched.
        var answer = MessageBox.Show(
            "Die gesicherten Drittanbieter-Treiber werden wieder in den Windows Driver Store übernommen und auf passende Geräte angewendet.\n\nMiWinMa sichert vorher den aktuellen Driver Store. PnPUtil erzwingt keinen niedriger gerankten Treiber. Es wird kein Neustart automatisch ausgelöst.\n\nTreiber-Recovery jetzt starten?",
            "MiWinMa – Treiber wiederherstellen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        SetWaiting("Treiber-Recovery", "Bitte warten – aktuelle Treiber werden zuerst gesichert …");

        try
        {
            var progress = CreateProgressReporter();
            var result = await _recovery.RestoreDriversAsync(SelectedBackup.Folder, progress);
            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Treiber-Recovery");
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Treiber-Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            IsProgressIndeterminate = false;
        }

        // Reloads backups and transactions after driver recovery, whatever its outcome.
        await RefreshAsync();
    }

    private async Task CreateRestorePointAsync()
    {
        IsBusy = true;
        SetWaiting("Wiederherstellungspunkt", "Bitte warten – Windows-Systemwiederherstellungspunkt wird erstellt …");

        try
        {
            var progress = CreateProgressReporter();
            var result = await _recovery.CreateRestorePointAsync(progress);
            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Wiederherstellungspunkt");
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Wiederherstellungspunkt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            IsProgressIndeterminate = false;
        }
    }

    private async Task SelectSystemImageTargetAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "MiWinMa – externes Laufwerk oder Netzfreigabe für Windows-Systemabbild auswählen",
            Multiselect = false,
        };

        // A cancelled dialog keeps the previous target.
        if (dialog.ShowDialog() == true)
        {
            SystemImageTarget = dialog.FolderName;
            StatusText = "Systemabbild-Ziel gewählt: " + SystemImageTarget;
        }

        // There is nothing to await here. This keeps the async Task signature that
        // AsyncRelayCommand expects.
        await Task.CompletedTask;
    }

    private async Task CreateSystemImageAsync()
    {
        var answer = MessageBox.Show(
            "Windows erstellt ein vollständiges VSS-Systemabbild aller kritischen Volumes. Das Ziel darf nicht das Windows-Systemlaufwerk sein.\n\nDer Vorgang kann je nach Datenmenge sehr lange dauern und viel Speicher benötigen. MiWinMa startet keinen Neustart.\n\nSystemabbild jetzt erstellen?",
            "MiWinMa – Windows-Systemabbild",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        SetWaiting("Windows-Systemabbild", "Bitte warten – Windows Backup wird gestartet …");

        try
        {
            var progress = CreateProgressReporter();
            // CanExecute has already ensured the target is not blank.
            var result = await _recovery.CreateSystemImageAsync(SystemImageTarget, progress);
            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Windows-Systemabbild");
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Windows-Systemabbild", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            IsProgressIndeterminate = false;
        }
    }

    private async Task RunBootCheckAsync()
    {
        IsBusy = true;
        SetWaiting("Technische Startprüfung", "Windows-Kernfunktionen werden geprüft …");

        try
        {
            // No progress reporter is passed, so the bar stays indeterminate until the check
            // returns.
            var result = await _recovery.RunTechnicalBootCheckAsync();
            // BootCheckText shows the summary and the details on separate lines, while StatusText
            // carries only the summary.
            BootCheckText = result.Summary + Environment.NewLine + result.Details;
            StatusText = result.Summary;
            PhaseText = result.Passed ? "Startprüfung bestanden" : "Startprüfung fehlgeschlagen";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
        }
        catch (Exception ex)
        {
            BootCheckText = "Startprüfung fehlgeschlagen: " + ex.Message;
            StatusText = BootCheckText;
            PhaseText = "Fehler";
        }
        finally
        {
            IsBusy = false;
            IsProgressIndeterminate = false;
        }
    }

    private async Task ConfirmSelectedTransactionAsync()
    {
        if (SelectedTransaction is null)
        {
            return;
        }

        var answer = MessageBox.Show(
            "Die technische Startprüfung für diese Transaktion wurde bestanden.\n\nBestätigst du ausdrücklich: \"System funktioniert korrekt\"?\n\nErst danach gilt die Transaktion als vollständig bestätigt.",
            "MiWinMa – Systemstart bestätigen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Unlike the other operations, SetWaiting is not called here, so the phase, progress and
        // status texts keep their previous values during the call.
        IsBusy = true;
        try
        {
            // The transaction is confirmed by Id. The refresh afterwards updates its status and
            // the CanConfirm and CanRequestRollback flags that drive the commands.
            var result = await _recovery.ConfirmTransactionAsync(SelectedTransaction.Id);
            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Transaktion bestätigen");
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Transaktion bestätigen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync();
    }

    private async Task RequestRollbackAsync()
    {
        if (SelectedTransaction is null)
        {
            return;
        }

        var answer = MessageBox.Show(
            "MiWinMa wird die Transaktion als \"Rollback angefordert\" markieren und alle vorhandenen Recovery-Daten erhalten.\n\nEs gibt absichtlich keinen universellen Blind-Rollback: Je nach Aktion muss ein passender Recovery-Weg verwendet werden.\n\nRollback-Anforderung speichern?",
            "MiWinMa – Rollback anfordern",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The same fixed reason text is stored with every rollback request made from this
            // view.
            var result = await _recovery.RequestRollbackAsync(SelectedTransaction.Id, "Rollback vom Benutzer in Backup & Recovery angefordert.");
            StatusText = BuildResultText(result);
            ShowResult(result, "MiWinMa – Rollback");
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            MessageBox.Show(ex.Message, "MiWinMa – Rollback", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync();
    }

    private IProgress<RecoveryProgress> CreateProgressReporter()
    {
        // Progress<T> captures the SynchronizationContext current at construction. Because this is
        // created inside a command on the UI thread, the handler runs there and can set bound
        // properties.
        return new Progress<RecoveryProgress>(value =>
        {
            PhaseText = value.Phase;
            StatusText = value.Message;
            // A null Percent switches the bar to indeterminate. A numeric value is clamped, so 135
            // shows 100 and -5 shows 0.
            if (value.Percent is null)
            {
                IsProgressIndeterminate = true;
            }
            else
            {
                IsProgressIndeterminate = false;
                ProgressValue = Math.Clamp(value.Percent.Value, 0, 100);
            }
        });
    }

    /// <summary>
    /// Resets the bar to 0 and indeterminate until the first numeric progress report arrives.
    /// </summary>
    private void SetWaiting(string phase, string text)
    {
        PhaseText = phase;
        StatusText = text;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
    }

    private static string BuildResultText(OperationResult result)
    {
        // Message "Done." with Details "3 files" gives "Done. 3 files". Blank details give just
        // the message.
        return string.IsNullOrWhiteSpace(result.Details)
            ? result.Message
            : result.Message + " " + result.Details;
    }

    /// <summary>
    /// Skipped results show no dialog at all. Any OperationState not listed below falls back to the
    /// Information icon.
    /// </summary>
    private static void ShowResult(OperationResult result, string title)
    {
        if (result.State == OperationState.Skipped)
        {
            return;
        }

        // A Warning result is shown with the Information icon. Only Cancelled gets the warning
        // icon.
        var image = result.State switch
        {
            OperationState.Success or OperationState.Warning => MessageBoxImage.Information,
            OperationState.Cancelled => MessageBoxImage.Warning,
            OperationState.Failed => MessageBoxImage.Error,
            _ => MessageBoxImage.Information,
        };

        MessageBox.Show(BuildResultText(result), title, MessageBoxButton.OK, image);
    }

    /// <summary>
    /// The five option flags only affect this one command's CanExecute.
    /// </summary>
    private void NotifyBackupOptionsChanged()
    {
        CreateSafetyBackupCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Lists all fifteen commands. A new command whose CanExecute checks IsBusy has to be added
    /// here, or it will not re-enable after an operation.
    /// </summary>
    private void NotifyCommandState()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        SelectBackupRootCommand.NotifyCanExecuteChanged();
        CreateSafetyBackupCommand.NotifyCanExecuteChanged();
        VerifySelectedBackupCommand.NotifyCanExecuteChanged();
        OpenSelectedBackupCommand.NotifyCanExecuteChanged();
        RestoreDriversCommand.NotifyCanExecuteChanged();
        CreateRestorePointCommand.NotifyCanExecuteChanged();
        OpenSystemRestoreCommand.NotifyCanExecuteChanged();
        OpenSystemProtectionCommand.NotifyCanExecuteChanged();
        OpenRecoverySettingsCommand.NotifyCanExecuteChanged();
        SelectSystemImageTargetCommand.NotifyCanExecuteChanged();
        CreateSystemImageCommand.NotifyCanExecuteChanged();
        RunBootCheckCommand.NotifyCanExecuteChanged();
        ConfirmSelectedTransactionCommand.NotifyCanExecuteChanged();
        RequestRollbackCommand.NotifyCanExecuteChanged();
    }
}
