/*
 * Drives an update screen with three sections that share one working folder and one busy flag:
 * Windows security updates from the offline catalog wsusscn2.cab, security updates for other
 * Microsoft products, and Microsoft 365 Click-to-Run updates through the Office Deployment Tool.
 * Choosing a folder sets PackageFolder. That resets the other two sections, may auto-detect the
 * tool's setup.exe, and provisions the catalog. For Windows, the order is scan first, then select
 * rows that have local packages, then install, then rescan. For Microsoft 365, Analyze must run
 * first so the stored installation info and package readiness exist before Download and Apply
 * become enabled. Every long operation sets IsBusy, reports through a Progress callback into
 * phase, status and progress properties, and ends by refreshing the CanExecute state of all
 * commands.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Results;
using MiWinMa.Update;
using System.Windows;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// The Windows, Microsoft software and Microsoft 365 parts each keep their own status, phase and
/// progress properties. They share PackageFolder, IsBusy and NotifyCommandState, so an operation in
/// one section disables the commands of all three.
/// </summary>
public sealed class UpdatesViewModel : SectionViewModel
{
    /// <summary>
    /// Handles catalog provisioning, the Windows offline scan and the package install, always with
    /// PackageFolder as its working folder.
    /// </summary>
    private readonly IWindowsUpdateService _updateService;
    private readonly IMicrosoftSoftwareUpdateService _microsoftSoftwareUpdateService;
    private readonly IMicrosoft365UpdateService _microsoft365UpdateService;
    private readonly IAppLogger _logger;

    /// <summary>
    /// Holds the rows of the last Windows offline scan. It is cleared when a folder is chosen and
    /// at the start of every scan, and it is refilled only when a scan returns without throwing.
    /// </summary>
    public ObservableCollection<OfflineUpdateRowViewModel> MissingUpdates { get; } = [];

    private string _packageFolder = string.Empty;
    private string _statusText = "Offline-Update-Arbeitsordner auswählen. Fehlt wsusscn2.cab, kann MiWinMa sie dort automatisch bereitstellen.";
    private string _phaseText = "Bereit";
    private string _catalogText = "Scan-Katalog: -";
    private string _packageSummaryText = "Noch nicht geprüft.";
    private double _progressValue;
    private bool _isProgressIndeterminate;
    /// <summary>
    /// This is one busy flag for all sections. Every CanExecute predicate except those of the
    /// selection toggles checks it first.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Replaced by AnalyzeM365Async. DownloadM365Async and ApplyM365Async pass whatever it holds to
    /// the service, and CanDownloadM365 and CanApplyM365 read IsInstalled and IsPolicyManaged from
    /// it.
    /// </summary>
    private Microsoft365InstallationInfo _m365Installation = new();
    /// <summary>
    /// Empty until a setup.exe is found under the working folder, provisioned by AnalyzeM365Async
    /// or picked in SelectOdt.
    /// </summary>
    private string _m365OdtPath = string.Empty;
    private string _m365InstallationText = "Noch nicht geprüft.";
    private string _m365PackageText = "Noch kein Microsoft-365-Offlinepaket geprüft.";
    private string _m365PolicyText = "Updateverwaltung: -";
    private string _m365StatusText = "Microsoft 365 / Office Click-to-Run analysieren und mit dem offiziellen Office Deployment Tool offline aktualisieren.";
    private string _m365PhaseText = "Bereit";
    private double _m365ProgressValue;
    private bool _m365ProgressIndeterminate;
    /// <summary>
    /// This is not an observable property. It changes only after InspectOfflinePackageAsync or on a
    /// folder change, and the UI sees it only through the next NotifyCommandState.
    /// </summary>
    private bool _m365PackageReady;
    private string _microsoftSoftwareStatusText = "Der Microsoft-Offlinekatalog kann auch fehlende Sicherheitsupdates weiterer Microsoft-Produkte erkennen.";
    private string _microsoftSoftwarePhaseText = "Bereit";
    private string _microsoftSoftwareSummaryText = "Noch nicht geprüft.";
    private double _microsoftSoftwareProgressValue;
    private bool _microsoftSoftwareProgressIndeterminate;

    public ObservableCollection<MicrosoftSoftwareUpdateRowViewModel> MicrosoftSoftwareUpdates { get; } = [];

    public UpdatesViewModel(IWindowsUpdateService updateService, IMicrosoftSoftwareUpdateService microsoftSoftwareUpdateService, IMicrosoft365UpdateService microsoft365UpdateService, IAppLogger logger)
        : base("Updates", "Windows, weitere Microsoft-Software und Microsoft 365 auch auf Offline-Rechnern aktuell halten.")
    {
        _updateService = updateService;
        _microsoftSoftwareUpdateService = microsoftSoftwareUpdateService;
        _microsoft365UpdateService = microsoft365UpdateService;
        _logger = logger;

        // Each CanExecute lambda is only re-evaluated when NotifyCanExecuteChanged is raised,
        // which is why the PackageFolder and IsBusy setters and the row selection handlers call
        // NotifyCommandState.
        SelectFolderCommand = new AsyncRelayCommand(async () =>
        {
            await SelectPackageFolderAsync();
        }, () => !IsBusy);

        RefreshCatalogCommand = new AsyncRelayCommand(async () =>
        {
            await RefreshCatalogAsync();
        }, () => !IsBusy && !string.IsNullOrWhiteSpace(PackageFolder));

        ScanOfflineCommand = new AsyncRelayCommand(async () =>
        {
            await ScanOfflineAsync();
        }, () => CanScan);

        // These two are plain synchronous commands. Their predicates scan MissingUpdates on every
        // query, so a row selection change must trigger a notification for the buttons to follow.
        SelectAvailableCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectAvailable, () => CanSelectAvailable);
        ClearSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearSelection, () => CanClearSelection);
        InstallSelectedCommand = new AsyncRelayCommand(async () =>
        {
            await InstallSelectedAsync();
        }, () => CanInstallSelected);

        // The software and Microsoft 365 commands are assigned here, after the six Windows
        // commands. Their properties are null until then, which the null-conditional calls in the
        // two Notify helpers allow for.
        InitializeMicrosoftSoftwareCommands();
        InitializeMicrosoft365Commands();
    }

    public string PackageFolder
    {
        get => _packageFolder;
        private set
        {
            // Side effects run only when SetProperty reports a real change. Choosing the same
            // folder again neither resets the other sections nor re-runs ODT detection.
            if (SetProperty(ref _packageFolder, value))
            {
                OnSharedPackageFolderChanged();
                NotifyCommandState();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string PhaseText
    {
        get => _phaseText;
        private set => SetProperty(ref _phaseText, value);
    }

    public string CatalogText
    {
        get => _catalogText;
        private set => SetProperty(ref _catalogText, value);
    }

    public string PackageSummaryText
    {
        get => _packageSummaryText;
        private set => SetProperty(ref _packageSummaryText, value);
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

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Toggling the flag refreshes every command in all three sections, so an operation
            // only needs to set and clear it.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommandState();
            }
        }
    }

    /// <summary>
    /// Uses IsNullOrWhiteSpace, so a folder of only spaces counts as no folder.
    /// </summary>
    public bool CanScan => !IsBusy && !string.IsNullOrWhiteSpace(PackageFolder);
    /// <summary>
    /// With rows A (local package, selected), B (local package, not selected) and C (no package),
    /// this is true because of B. After SelectAvailable it is false, since C can never be selected
    /// by that command.
    /// </summary>
    public bool CanSelectAvailable => !IsBusy && MissingUpdates.Any(item => item.HasLocalPackage && !item.IsSelected);
    public bool CanClearSelection => !IsBusy && MissingUpdates.Any(item => item.IsSelected);
    public bool CanInstallSelected => !IsBusy && MissingUpdates.Any(item => item.IsSelected && item.HasLocalPackage);

    public IAsyncRelayCommand SelectFolderCommand { get; }
    public IAsyncRelayCommand RefreshCatalogCommand { get; }
    public IAsyncRelayCommand ScanOfflineCommand { get; }
    public IRelayCommand SelectAvailableCommand { get; }
    public IRelayCommand ClearSelectionCommand { get; }
    public IAsyncRelayCommand InstallSelectedCommand { get; }

    /// <summary>
    /// Lets the user pick one working folder, resets the Windows section and then provisions the
    /// catalog without forcing a download.
    /// </summary>
    private async Task SelectPackageFolderAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "MiWinMa Offline-Update-Arbeitsordner auswählen",
            Multiselect = false
        };

        // ShowDialog returns a nullable bool. A cancelled or closed dialog yields false or null,
        // and both leave every state untouched.
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        // Setting PackageFolder first runs OnSharedPackageFolderChanged, so the software list and
        // the Microsoft 365 package state are reset before the catalog step starts.
        PackageFolder = dialog.FolderName;
        MissingUpdates.Clear();
        CatalogText = "Scan-Katalog: wird geprüft...";
        PackageSummaryText = "Arbeitsordner gewählt.";
        ProgressValue = 0;
        PhaseText = "Offlinekatalog prüfen";
        NotifyCommandState();
        // With forceRefresh false, the service may keep an existing wsusscn2.cab. The status text
        // says a missing file is downloaded.
        await EnsureCatalogForSelectedFolderAsync(forceRefresh: false);
    }

    private async Task RefreshCatalogAsync()
    {
        // This guard repeats the command predicate because the method can also be reached without
        // going through CanExecute.
        if (string.IsNullOrWhiteSpace(PackageFolder))
        {
            return;
        }
        await EnsureCatalogForSelectedFolderAsync(forceRefresh: true);
    }

    /// <summary>
    /// Calls the service to provide wsusscn2.cab in PackageFolder. It then derives the catalog line
    /// and readiness text from whether the file actually exists on disk, not from the service
    /// result.
    /// </summary>
    private async Task EnsureCatalogForSelectedFolderAsync(bool forceRefresh)
    {
        IsBusy = true;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        PhaseText = forceRefresh ? "Offlinekatalog aktualisieren" : "Offlinekatalog bereitstellen";
        StatusText = forceRefresh
            ? "Bitte warten – die aktuelle wsusscn2.cab wird von Microsoft geladen..."
            : "Prüfe wsusscn2.cab im Arbeitsordner. Fehlt sie, lädt MiWinMa sie automatisch von Microsoft.";

        try
        {
            // Progress captures the synchronization context current at construction, so when this
            // runs from a UI command the handler updates the bound properties on that context. A
            // report without Percent switches the bar to indeterminate.
            var progress = new Progress<OfflineUpdateProgress>(update =>
            {
                PhaseText = update.Phase;
                if (update.Percent is { } value)
                {
                    ProgressValue = value;
                    IsProgressIndeterminate = false;
                }
                else
                {
                    IsProgressIndeterminate = true;
                }

                if (!string.IsNullOrWhiteSpace(update.Detail))
                {
                    StatusText = update.Detail;
                }
            });

            // The result's message and details become the status text. Exceptions from the call
            // are handled by the catch block below.
            var result = await _updateService.EnsureOfflineCatalogAsync(PackageFolder, forceRefresh, progress);
            var catalogPath = System.IO.Path.Combine(PackageFolder, "wsusscn2.cab");
            // This checks the file on disk after the call. A failed result can still show "Bereit"
            // when an older wsusscn2.cab exists, and the warning below still appears.
            if (System.IO.File.Exists(catalogPath))
            {
                var info = new System.IO.FileInfo(catalogPath);
                // The format "g" gives the short date and time of the file's last write in the
                // current culture.
                CatalogText = $"Scan-Katalog: wsusscn2.cab · {info.LastWriteTime:g}";
                PackageSummaryText = "Arbeitsordner bereit – Offline-Scan kann gestartet werden.";
            }
            else
            {
                CatalogText = "Scan-Katalog: fehlt";
                PackageSummaryText = "Der Offline-Scan kann ohne wsusscn2.cab nicht gestartet werden.";
            }

            StatusText = string.IsNullOrWhiteSpace(result.Details)
                ? result.Message
                : result.Message + " " + result.Details;
            PhaseText = System.IO.File.Exists(catalogPath) ? "Bereit" : "Katalog nicht verfügbar";
            IsProgressIndeterminate = false;

            // A non-success result only warns. The catalog line and phase have already been set
            // from the file check above.
            if (!result.IsSuccess)
            {
                _ = System.Windows.MessageBox.Show(
                    StatusText,
                    "MiWinMa – Offline-Update-Katalog",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception exception)
        {
            // A thrown exception marks the catalog as failed even if a file exists, since the
            // readiness text was not reached.
            _logger.Error("Offline-Update-Katalog konnte nicht bereitgestellt werden.", exception, "UI");
            CatalogText = "Scan-Katalog: Fehler";
            PackageSummaryText = "Der Offline-Scan kann ohne wsusscn2.cab nicht gestartet werden.";
            StatusText = exception.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            _ = System.Windows.MessageBox.Show(
                exception.Message,
                "MiWinMa – Offline-Update-Katalog",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success, failure and exception, so commands are always re-enabled after
            // provisioning.
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// Runs the Windows Update Agent scan against the folder's catalog and rebuilds MissingUpdates,
    /// one row per missing update, with a summary of matched and missing local packages.
    /// </summary>
    private async Task ScanOfflineAsync()
    {
        // InstallSelectedAsync calls this directly, not through the command. That is why IsBusy
        // must already be false there, or this guard would return at once.
        if (!CanScan)
        {
            return;
        }

        IsBusy = true;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        PhaseText = "Offline-Scan wird vorbereitet";
        StatusText = "Bitte warten – Windows Update Agent prüft den Microsoft-Offlinekatalog...";
        // Rows are cleared before the call, so a failing scan leaves an empty list rather than
        // stale rows.
        MissingUpdates.Clear();

        try
        {
            var progress = new Progress<OfflineUpdateProgress>(update =>
            {
                PhaseText = update.Phase;
                if (update.Percent is { } value)
                {
                    ProgressValue = value;
                    IsProgressIndeterminate = false;
                }
                else
                {
                    IsProgressIndeterminate = true;
                }

                if (!string.IsNullOrWhiteSpace(update.Detail))
                {
                    StatusText = update.Detail;
                }
            });

            var result = await _updateService.ScanOfflineAsync(PackageFolder, progress);
            // Each row gets a handler so that ticking or unticking its checkbox refreshes the
            // Select, Clear and Install buttons. Other property changes are ignored.
            foreach (var item in result.MissingUpdates)
            {
                var row = new OfflineUpdateRowViewModel(item);
                row.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(OfflineUpdateRowViewModel.IsSelected))
                    {
                        NotifyCommandState();
                    }
                };
                MissingUpdates.Add(row);
            }

            // The catalog line is taken from the scan result's own path and time, which may differ
            // from the text written during provisioning.
            CatalogText = $"Scan-Katalog: {System.IO.Path.GetFileName(result.ScanCabPath)} · {result.ScanCabLastWriteTime:g}";
            // Example: 5 missing, 3 matched, 2 packages missing and 7 local files give "5 fehlend
            // · 3 mit lokalem Paket · 2 Paket(e) fehlen · 7 lokale Datei(en)." With no missing
            // updates, only the local package count is shown.
            PackageSummaryText = result.MissingUpdates.Count == 0
                ? $"Keine fehlenden Sicherheitsupdates gefunden · {result.LocalPackageCount} lokale Updatepakete im Ordner."
                : $"{result.MissingUpdates.Count} fehlend · {result.MatchedUpdateCount} mit lokalem Paket · {result.MissingPackageCount} Paket(e) fehlen · {result.LocalPackageCount} lokale Datei(en).";
            StatusText = result.MissingUpdates.Count == 0
                ? "Der Offline-Scan meldet keine fehlenden Sicherheitsupdates."
                : "Offline-Scan abgeschlossen. Updates mit vorhandenem lokalem Paket können ausgewählt werden.";
            PhaseText = "Offline-Scan abgeschlossen";
            ProgressValue = 100;
            IsProgressIndeterminate = false;
        }
        catch (Exception exception)
        {
            _logger.Error("Offline-Windows-Update-Scan fehlgeschlagen.", exception, "UI");
            StatusText = "Offline-Scan fehlgeschlagen: " + exception.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            _ = System.Windows.MessageBox.Show(
                exception.Message,
                "MiWinMa – Offline-Update",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// Selects only rows that have a local package. Rows without one keep their state, and any row
    /// already selected stays selected.
    /// </summary>
    private void SelectAvailable()
    {
        foreach (var item in MissingUpdates.Where(item => item.HasLocalPackage))
        {
            item.IsSelected = true;
        }
        NotifyCommandState();
    }

    /// <summary>
    /// Clears every row, including rows without a local package that may have been ticked manually.
    /// </summary>
    private void ClearSelection()
    {
        foreach (var item in MissingUpdates)
        {
            item.IsSelected = false;
        }
        NotifyCommandState();
    }

    /// <summary>
    /// Installs the local packages of the selected rows after confirmation, reports the outcome
    /// and, on success, rescans so that installed updates drop out of the list.
    /// </summary>
    private async Task InstallSelectedAsync()
    {
        // Selected rows without a local package are skipped. If nothing remains, the method
        // returns without a prompt.
        var selected = MissingUpdates.Where(item => item.IsSelected && item.HasLocalPackage).ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        // Several updates can point to the same file. For example, "C:\P\a.msu" and "c:\p\A.msu"
        // collapse to one path, so the prompt may show 3 updates with 2 packages.
        var packagePaths = selected
            .SelectMany(item => item.LocalPackagePaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The prompt appears before IsBusy is set, so other commands stay enabled while the dialog
        // is open.
        var answer = System.Windows.MessageBox.Show(
            $"{selected.Length} fehlende Update(s) mit {packagePaths.Length} lokalem Paket(en) installieren?\n\n" +
            "MiWinMa verwendet DISM mit /NoRestart. Windows wird nicht automatisch neu gestartet.",
            "MiWinMa – Offline-Updates installieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        PhaseText = "Offline-Updates vorbereiten";
        StatusText = "Bitte warten – Manifest und Paketgruppe werden vorbereitet...";

        try
        {
            // Unlike the scan handler, a report without Percent leaves the bar in its current mode
            // instead of switching it to indeterminate.
            var progress = new Progress<OfflineUpdateProgress>(update =>
            {
                PhaseText = update.Phase;
                if (update.Percent is { } value)
                {
                    ProgressValue = value;
                    IsProgressIndeterminate = false;
                }
                if (!string.IsNullOrWhiteSpace(update.Detail))
                {
                    StatusText = update.Detail;
                }
            });

            // The service receives only file paths and the working folder. It does not receive the
            // update rows.
            var result = await _updateService.InstallOfflineAsync(packagePaths, PackageFolder, progress);
            ProgressValue = 100;
            IsProgressIndeterminate = false;
            // RequiresRestart maps to "Neustart erforderlich" and Failed maps to "Fehler". Every
            // other state, including Skipped and Success, shows "Fertig".
            PhaseText = result.State == OperationState.RequiresRestart ? "Neustart erforderlich" : result.State == OperationState.Failed ? "Fehler" : "Fertig";
            StatusText = result.Message;

            // Success and RequiresRestart get an information icon, Skipped gets a warning, and any
            // other state gets an error icon.
            var icon = result.State is OperationState.Success or OperationState.RequiresRestart
                ? MessageBoxImage.Information
                : (result.State == OperationState.Skipped ? MessageBoxImage.Warning : MessageBoxImage.Error);
            _ = System.Windows.MessageBox.Show(
                string.IsNullOrWhiteSpace(result.Details) ? result.Message : result.Message + "\n\n" + result.Details,
                "MiWinMa – Offline-Update",
                MessageBoxButton.OK,
                icon);

            if (result.IsSuccess)
            {
                // IsBusy is cleared before the rescan because ScanOfflineAsync returns at once
                // while CanScan is false. The rescan then sets and clears the flag itself, and the
                // finally below clears it again.
                IsBusy = false;
                await ScanOfflineAsync();
            }
        }
        catch (Exception exception)
        {
            _logger.Error("Offline-Windows-Update-Installation in der UI fehlgeschlagen.", exception, "UI");
            StatusText = "Offline-Update fehlgeschlagen: " + exception.Message;
            PhaseText = "Fehler";
            IsProgressIndeterminate = false;
            _ = System.Windows.MessageBox.Show(
                exception.Message,
                "MiWinMa – Offline-Update",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// Refreshes all command states in all three sections. Every change to IsBusy, PackageFolder,
    /// M365OdtPath or a row selection calls this.
    /// </summary>
    private void NotifyCommandState()
    {
        SelectFolderCommand.NotifyCanExecuteChanged();
        RefreshCatalogCommand.NotifyCanExecuteChanged();
        ScanOfflineCommand.NotifyCanExecuteChanged();
        SelectAvailableCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        NotifyMicrosoftSoftwareCommandState();
        NotifyMicrosoft365CommandState();
    }

    // ------------------------------------------------------------------
    // Microsoft 365 / Office Click-to-Run
    // ------------------------------------------------------------------

    public string M365OdtPath
    {
        // Setting a new path refreshes commands because CanDownloadM365 checks whether this file
        // exists.
        get => _m365OdtPath;
        private set
        {
            if (SetProperty(ref _m365OdtPath, value))
            {
                NotifyCommandState();
            }
        }
    }

    public string M365InstallationText
    {
        get => _m365InstallationText;
        private set => SetProperty(ref _m365InstallationText, value);
    }

    public string M365PackageText
    {
        get => _m365PackageText;
        private set => SetProperty(ref _m365PackageText, value);
    }

    public string M365PolicyText
    {
        get => _m365PolicyText;
        private set => SetProperty(ref _m365PolicyText, value);
    }

    public string M365StatusText
    {
        get => _m365StatusText;
        private set => SetProperty(ref _m365StatusText, value);
    }

    public string M365PhaseText
    {
        get => _m365PhaseText;
        private set => SetProperty(ref _m365PhaseText, value);
    }

    public double M365ProgressValue
    {
        get => _m365ProgressValue;
        private set => SetProperty(ref _m365ProgressValue, value);
    }

    public bool M365ProgressIndeterminate
    {
        get => _m365ProgressIndeterminate;
        private set => SetProperty(ref _m365ProgressIndeterminate, value);
    }

    public bool CanAnalyzeM365 => !IsBusy;
    public bool CanSelectOdt => !IsBusy;
    /// <summary>
    /// This hits the file system on every CanExecute query. Deleting setup.exe disables Download at
    /// the next notification, and an empty path counts as missing.
    /// </summary>
    public bool CanDownloadM365 => !IsBusy && _m365Installation.IsInstalled && !string.IsNullOrWhiteSpace(PackageFolder) && System.IO.File.Exists(M365OdtPath);
    /// <summary>
    /// Example: the tool exists and the folder is set, but the package is not ready, so Apply is
    /// off even when the installation is not policy managed. Any policy management blocks Apply
    /// regardless of the package.
    /// </summary>
    public bool CanApplyM365 => CanDownloadM365 && _m365PackageReady && !_m365Installation.IsPolicyManaged;

    /// <summary>
    /// These start as null! and are assigned in InitializeMicrosoft365Commands during construction.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AnalyzeM365Command { get; private set; } = null!;
    public CommunityToolkit.Mvvm.Input.IRelayCommand SelectOdtCommand { get; private set; } = null!;
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand DownloadM365Command { get; private set; } = null!;
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand ApplyM365Command { get; private set; } = null!;

    /// <summary>
    /// Each predicate only reads properties, so each command's enabled state depends on a later
    /// NotifyCommandState.
    /// </summary>
    private void InitializeMicrosoft365Commands()
    {
        AnalyzeM365Command = new AsyncRelayCommand(AnalyzeM365Async, () => CanAnalyzeM365);
        SelectOdtCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectOdt, () => CanSelectOdt);
        DownloadM365Command = new AsyncRelayCommand(DownloadM365Async, () => CanDownloadM365);
        ApplyM365Command = new AsyncRelayCommand(ApplyM365Async, () => CanApplyM365);
    }

    /// <summary>
    /// Resets the state of the other two sections that depends on the old folder. It clears the
    /// software rows and package readiness, then auto-detects setup.exe in the new folder if no
    /// tool path is set yet.
    /// </summary>
    private void OnSharedPackageFolderChanged()
    {
        MicrosoftSoftwareUpdates.Clear();
        MicrosoftSoftwareSummaryText = string.IsNullOrWhiteSpace(PackageFolder)
            ? "Noch kein gemeinsamer Arbeitsordner gewählt."
            : "Gemeinsamer Arbeitsordner: " + PackageFolder;

        _m365PackageReady = false;
        M365PackageText = string.IsNullOrWhiteSpace(PackageFolder)
            ? "Noch kein gemeinsamer Arbeitsordner gewählt."
            : "Arbeitsordner gewählt – Microsoft-365-Paket noch nicht geprüft.";

        // Detection runs only when no path is stored. A tool chosen earlier, even in another
        // folder, is kept.
        if (!string.IsNullOrWhiteSpace(PackageFolder) && string.IsNullOrWhiteSpace(M365OdtPath))
        {
            var candidates = new[]
            {
                System.IO.Path.Combine(PackageFolder, "ODT", "setup.exe"),
                System.IO.Path.Combine(PackageFolder, "Microsoft365", "ODT", "setup.exe")
            };

            // The first existing candidate wins, so "ODT\setup.exe" is preferred over
            // "Microsoft365\ODT\setup.exe".
            foreach (var candidate in candidates)
            {
                if (System.IO.File.Exists(candidate))
                {
                    M365OdtPath = candidate;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Reads the Click-to-Run installation, provisions the deployment tool if it is missing, and
    /// inspects the local offline package. The stored installation info and package readiness then
    /// gate Download and Apply.
    /// </summary>
    private async Task AnalyzeM365Async()
    {
        IsBusy = true;
        M365ProgressValue = 0;
        M365ProgressIndeterminate = true;
        M365PhaseText = "Microsoft 365 analysieren";
        M365StatusText = "Bitte warten – Click-to-Run-Konfiguration und Offlinepaket werden geprüft...";
        // Returns control to the dispatcher once, so the busy state and texts set above are
        // applied before the analysis continues.
        await Task.Yield();

        try
        {
            // The stored value replaces the previous analysis even when nothing is installed,
            // which then disables Download and Apply.
            _m365Installation = await _microsoft365UpdateService.AnalyzeAsync();
            if (!_m365Installation.IsInstalled)
            {
                M365InstallationText = "Keine Microsoft-365-/Office-Click-to-Run-Installation erkannt.";
                M365PolicyText = "Updateverwaltung: -";
                M365PackageText = "Nicht anwendbar.";
                _m365PackageReady = false;
                M365StatusText = "Auf diesem Rechner wurde keine Click-to-Run-Office-Installation erkannt. Klassische Office-Sicherheitsupdates erscheinen gegebenenfalls unter Microsoft Software.";
            }
            else
            {
                // Version, platform, culture, channel and product text come from the analysis and
                // are shown as one line.
                M365InstallationText = $"Version {_m365Installation.Version} · {_m365Installation.Platform} · {_m365Installation.Culture} · Kanal {_m365Installation.ChannelName} · {_m365Installation.ProductText}";
                M365PolicyText = _m365Installation.IsPolicyManaged
                    ? "Verwaltet: " + _m365Installation.PolicyDescription
                    : "Nicht per Office-Update-Richtlinie verwaltet.";

                var odtNote = string.Empty;

                // Provisioning runs only when a folder is set and the current path is not an
                // existing file. An empty path counts as missing.
                if (!string.IsNullOrWhiteSpace(PackageFolder) && !System.IO.File.Exists(M365OdtPath))
                {
                    M365PhaseText = "Office Deployment Tool bereitstellen";
                    M365StatusText = "Bitte warten – das aktuelle Office Deployment Tool wird automatisch von Microsoft bereitgestellt...";
                    M365ProgressIndeterminate = true;
                    await Task.Yield();
                    var odtResult = await _microsoft365UpdateService.EnsureOdtAsync(PackageFolder, CreateM365Progress());
                    // The tool is accepted only if the service reports success and the file exists
                    // at this fixed location, so either condition failing leaves the old path.
                    var automaticOdtPath = System.IO.Path.Combine(PackageFolder, "Microsoft365", "ODT", "setup.exe");
                    if (odtResult.IsSuccess && System.IO.File.Exists(automaticOdtPath))
                    {
                        M365OdtPath = automaticOdtPath;
                        odtNote = " ODT wurde automatisch bereitgestellt.";
                    }
                    else
                    {
                        odtNote = " ODT konnte nicht automatisch geladen werden: " + odtResult.Message;
                    }
                }

                // The package is inspected even when tool provisioning failed. Readiness does not
                // depend on the tool.
                var packageInfo = await _microsoft365UpdateService.InspectOfflinePackageAsync(PackageFolder);
                _m365PackageReady = packageInfo.IsReady;
                M365PackageText = packageInfo.IsReady
                    ? $"Offlinepaket bereit · Version {packageInfo.TargetVersion} · {packageInfo.SizeText} · {packageInfo.RootPath}"
                    : "Kein vollständiges Microsoft-365-Offlinepaket im Arbeitsordner gefunden.";
                // Policy management takes precedence. Otherwise the message depends on whether the
                // tool file now exists, and the provisioning note is appended in each case.
                M365StatusText = _m365Installation.IsPolicyManaged
                    ? "Analyse abgeschlossen. Die Offline-Installation bleibt gesperrt, weil eine Office-Update-Richtlinie Vorrang hat." + odtNote
                    : System.IO.File.Exists(M365OdtPath)
                        ? "Analyse abgeschlossen. ODT ist bereit – jetzt kann das passende Offlinepaket geladen werden." + odtNote
                        : "Analyse abgeschlossen. Für das Offlinepaket fehlt noch das Office Deployment Tool." + odtNote + " Die setup.exe kann rechts weiterhin manuell ausgewählt werden.";
            }

            M365ProgressValue = 100;
            M365ProgressIndeterminate = false;
            M365PhaseText = "Analyse abgeschlossen";
        }
        catch (Exception exception)
        {
            _logger.Error("Microsoft-365-Analyse fehlgeschlagen.", exception, "UI");
            M365ProgressIndeterminate = false;
            M365PhaseText = "Fehler";
            M365StatusText = exception.Message;
            _ = System.Windows.MessageBox.Show(exception.Message, "MiWinMa – Microsoft 365", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// Lets the user pick setup.exe without touching IsBusy. A cancelled dialog changes nothing.
    /// </summary>
    private void SelectOdt()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Office Deployment Tool – setup.exe auswählen",
            Filter = "Office Deployment Tool (setup.exe)|setup.exe|Programme (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog().GetValueOrDefault())
        {
            M365OdtPath = dialog.FileName;
            M365StatusText = "Office Deployment Tool manuell gewählt. Das Offlinepaket kann jetzt geladen werden.";
        }
    }

    /// <summary>
    /// Has the tool download the current build for the installed channel into the working folder,
    /// then re-inspects the folder to update package readiness.
    /// </summary>
    private async Task DownloadM365Async()
    {
        // This re-check matters because the predicate reads the file system and may have changed
        // since the button was last enabled.
        if (!CanDownloadM365)
        {
            return;
        }

        IsBusy = true;
        M365ProgressValue = 0;
        M365ProgressIndeterminate = true;
        M365PhaseText = "Microsoft 365 herunterladen";
        M365StatusText = "Bitte warten – ODT lädt die aktuelle Version des installierten Office-Kanals. Je nach Produkt können mehrere GB übertragen werden.";

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property updates below
            // stay on the thread that started the command.
            OperationResult result = await _microsoft365UpdateService.DownloadOfflinePackageAsync(M365OdtPath, PackageFolder, _m365Installation, CreateM365Progress()).ConfigureAwait(true);
            M365ProgressIndeterminate = false;
            // A failed download resets the bar to 0. Readiness below still reflects whatever is
            // already on disk.
            M365ProgressValue = result.IsSuccess ? 100 : 0;
            M365PhaseText = result.IsSuccess ? "Offlinepaket fertig" : "Fehler";
            M365StatusText = result.Message;

            // This runs after both success and failure. A partial download can therefore keep or
            // clear readiness depending on what the service finds.
            var packageInfo = await _microsoft365UpdateService.InspectOfflinePackageAsync(PackageFolder);
            _m365PackageReady = packageInfo.IsReady;
            M365PackageText = packageInfo.IsReady
                ? $"Offlinepaket bereit · Version {packageInfo.TargetVersion} · {packageInfo.SizeText} · {packageInfo.RootPath}"
                : "Kein vollständiges Microsoft-365-Offlinepaket gefunden.";

            _ = System.Windows.MessageBox.Show(
                string.IsNullOrWhiteSpace(result.Details) ? result.Message : result.Message + "\n\n" + result.Details,
                "MiWinMa – Microsoft 365",
                MessageBoxButton.OK,
                result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception exception)
        {
            _logger.Error("Microsoft-365-Paketdownload fehlgeschlagen.", exception, "UI");
            M365ProgressIndeterminate = false;
            M365PhaseText = "Fehler";
            M365StatusText = exception.Message;
            _ = System.Windows.MessageBox.Show(exception.Message, "MiWinMa – Microsoft 365", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// Starts the Office update from the local package after confirmation, reports the result and
    /// then re-runs the analysis to refresh the version, policy and package state.
    /// </summary>
    private async Task ApplyM365Async()
    {
        // The guard covers policy management and package readiness, which may have changed since
        // the button was enabled.
        if (!CanApplyM365)
        {
            return;
        }

        var answer = System.Windows.MessageBox.Show(
            "Microsoft 365 aus dem lokalen Offlinepaket aktualisieren?\n\nMiWinMa erzwingt kein Schließen geöffneter Office-Programme. Dadurch kann die eigentliche Aktualisierung bis zum Schließen von Word/Excel/Outlook warten.",
            "MiWinMa – Microsoft 365 offline aktualisieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        M365ProgressValue = 0;
        M365ProgressIndeterminate = true;
        M365PhaseText = "Microsoft 365 aktualisieren";
        M365StatusText = "Bitte warten – lokaler Updatepfad wird konfiguriert und Office Automatic Updates gestartet...";

        try
        {
            OperationResult result = await _microsoft365UpdateService.ApplyOfflineUpdateAsync(M365OdtPath, PackageFolder, _m365Installation, CreateM365Progress()).ConfigureAwait(true);
            M365ProgressIndeterminate = false;
            M365ProgressValue = result.IsSuccess ? 100 : 0;
            // Skipped is checked before IsSuccess, so a skipped result always shows "Update
            // angestoßen" whatever IsSuccess reports.
            M365PhaseText = result.State == OperationState.Skipped ? "Update angestoßen" : result.IsSuccess ? "Fertig" : "Fehler";
            M365StatusText = result.Message;
            _ = System.Windows.MessageBox.Show(
                string.IsNullOrWhiteSpace(result.Details) ? result.Message : result.Message + "\n\n" + result.Details,
                "MiWinMa – Microsoft 365",
                MessageBoxButton.OK,
                result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // AnalyzeM365Async sets IsBusy itself and clears it in its own finally, so the state
            // is refreshed from the service after the update.
            await AnalyzeM365Async();
        }
        catch (Exception exception)
        {
            _logger.Error("Microsoft-365-Offlineupdate fehlgeschlagen.", exception, "UI");
            M365ProgressIndeterminate = false;
            M365PhaseText = "Fehler";
            M365StatusText = exception.Message;
            _ = System.Windows.MessageBox.Show(exception.Message, "MiWinMa – Microsoft 365", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// Creates a new reporter per call, shared by tool provisioning, download and apply. A report
    /// without Percent makes the bar indeterminate.
    /// </summary>
    private IProgress<OfflineUpdateProgress> CreateM365Progress()
    {
        return new Progress<OfflineUpdateProgress>(update =>
        {
            M365PhaseText = update.Phase;
            if (update.Percent is { } value)
            {
                M365ProgressValue = value;
                M365ProgressIndeterminate = false;
            }
            else
            {
                M365ProgressIndeterminate = true;
            }

            if (!string.IsNullOrWhiteSpace(update.Detail))
            {
                M365StatusText = update.Detail;
            }
        });
    }

    /// <summary>
    /// The null-conditional calls let this run before InitializeMicrosoft365Commands has assigned
    /// the commands.
    /// </summary>
    private void NotifyMicrosoft365CommandState()
    {
        AnalyzeM365Command?.NotifyCanExecuteChanged();
        SelectOdtCommand?.NotifyCanExecuteChanged();
        DownloadM365Command?.NotifyCanExecuteChanged();
        ApplyM365Command?.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------------
    // Weitere Microsoft-Produkte über denselben Offlinekatalog
    // ------------------------------------------------------------------

    public string MicrosoftSoftwareStatusText
    {
        get => _microsoftSoftwareStatusText;
        private set => SetProperty(ref _microsoftSoftwareStatusText, value);
    }

    public string MicrosoftSoftwarePhaseText
    {
        get => _microsoftSoftwarePhaseText;
        private set => SetProperty(ref _microsoftSoftwarePhaseText, value);
    }

    public string MicrosoftSoftwareSummaryText
    {
        get => _microsoftSoftwareSummaryText;
        private set => SetProperty(ref _microsoftSoftwareSummaryText, value);
    }

    public double MicrosoftSoftwareProgressValue
    {
        get => _microsoftSoftwareProgressValue;
        private set => SetProperty(ref _microsoftSoftwareProgressValue, value);
    }

    public bool MicrosoftSoftwareProgressIndeterminate
    {
        get => _microsoftSoftwareProgressIndeterminate;
        private set => SetProperty(ref _microsoftSoftwareProgressIndeterminate, value);
    }

    /// <summary>
    /// Needs only a folder. Whether wsusscn2.cab exists there is left to the service.
    /// </summary>
    public bool CanScanMicrosoftSoftware => !IsBusy && !string.IsNullOrWhiteSpace(PackageFolder);
    public bool CanSelectMicrosoftSoftware => !IsBusy && MicrosoftSoftwareUpdates.Any(item => item.HasLocalPackage && !item.IsSelected);
    public bool CanClearMicrosoftSoftware => !IsBusy && MicrosoftSoftwareUpdates.Any(item => item.IsSelected);
    public bool CanInstallMicrosoftSoftware => !IsBusy && MicrosoftSoftwareUpdates.Any(item => item.IsSelected && item.HasLocalPackage);

    /// <summary>
    /// These start as null! and are assigned in InitializeMicrosoftSoftwareCommands, which the
    /// constructor calls before the Microsoft 365 commands.
    /// </summary>
    public IAsyncRelayCommand ScanMicrosoftSoftwareCommand { get; private set; } = null!;
    public IRelayCommand SelectMicrosoftSoftwareCommand { get; private set; } = null!;
    public IRelayCommand ClearMicrosoftSoftwareCommand { get; private set; } = null!;
    public IAsyncRelayCommand InstallMicrosoftSoftwareCommand { get; private set; } = null!;

    /// <summary>
    /// As with the other sections, each predicate is re-evaluated only after NotifyCommandState.
    /// </summary>
    private void InitializeMicrosoftSoftwareCommands()
    {
        ScanMicrosoftSoftwareCommand = new AsyncRelayCommand(ScanMicrosoftSoftwareAsync, () => CanScanMicrosoftSoftware);
        SelectMicrosoftSoftwareCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectMicrosoftSoftware, () => CanSelectMicrosoftSoftware);
        ClearMicrosoftSoftwareCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearMicrosoftSoftware, () => CanClearMicrosoftSoftware);
        InstallMicrosoftSoftwareCommand = new AsyncRelayCommand(InstallMicrosoftSoftwareAsync, () => CanInstallMicrosoftSoftware);
    }

    /// <summary>
    /// Scans the shared catalog for updates to other Microsoft products and rebuilds
    /// MicrosoftSoftwareUpdates. It has no CanExecute guard, so it also runs when called while
    /// IsBusy is already true.
    /// </summary>
    private async Task ScanMicrosoftSoftwareAsync()
    {

        IsBusy = true;
        // The list is emptied before the scan, so an exception leaves it empty rather than stale.
        MicrosoftSoftwareUpdates.Clear();
        MicrosoftSoftwareProgressValue = 0;
        MicrosoftSoftwareProgressIndeterminate = true;
        MicrosoftSoftwarePhaseText = "Microsoft Software prüfen";
        MicrosoftSoftwareStatusText = "Bitte warten – der Offlinekatalog wird nach Sicherheitsupdates für weitere Microsoft-Produkte durchsucht...";

        // Returns control to the dispatcher once before the service call, so the cleared list and
        // busy texts are applied first.
        await Task.Yield();

        try
        {
            var progress = new Progress<OfflineUpdateProgress>(update =>
            {
                MicrosoftSoftwarePhaseText = update.Phase;
                if (update.Percent is { } value)
                {
                    MicrosoftSoftwareProgressValue = value;
                    MicrosoftSoftwareProgressIndeterminate = false;
                }
                else
                {
                    MicrosoftSoftwareProgressIndeterminate = true;
                }

                if (!string.IsNullOrWhiteSpace(update.Detail))
                {
                    MicrosoftSoftwareStatusText = update.Detail;
                }
            });

            // ConfigureAwait(true) keeps the row additions and property changes below on the
            // captured context.
            var result = await _microsoftSoftwareUpdateService.ScanOfflineAsync(PackageFolder, progress).ConfigureAwait(true);
            foreach (var item in result.MissingUpdates)
            {
                // Selection changes on each row refresh the command states, as in the Windows
                // scan.
                var row = new MicrosoftSoftwareUpdateRowViewModel(item);
                row.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(MicrosoftSoftwareUpdateRowViewModel.IsSelected))
                    {
                        NotifyCommandState();
                    }
                };
                MicrosoftSoftwareUpdates.Add(row);
            }

            MicrosoftSoftwareProgressValue = 100;
            MicrosoftSoftwareProgressIndeterminate = false;
            MicrosoftSoftwarePhaseText = "Prüfung abgeschlossen";
            // Example: 4 missing, 1 matched and 3 packages missing give "4 fehlend · 1 mit lokalem
            // Paket · 3 Paket(e) fehlen." Only the empty case mentions the local package count.
            MicrosoftSoftwareSummaryText = result.MissingUpdates.Count == 0
                ? $"Keine fehlenden Microsoft-Software-Sicherheitsupdates gefunden · {result.LocalPackageCount} lokale Microsoft-Pakete im Arbeitsordner."
                : $"{result.MissingUpdates.Count} fehlend · {result.MatchedUpdateCount} mit lokalem Paket · {result.MissingPackageCount} Paket(e) fehlen.";
            MicrosoftSoftwareStatusText = result.MissingUpdates.Count == 0
                ? "Der Offlinekatalog meldet keine fehlenden Sicherheitsupdates für weitere Microsoft-Produkte."
                : "Fehlende Microsoft-Software-Updates wurden gefunden. Lokale Pakete werden anhand ihrer KB-Nummer zugeordnet.";
        }
        catch (Exception exception)
        {
            _logger.Error("Microsoft-Software-Offline-Scan fehlgeschlagen.", exception, "UI");
            MicrosoftSoftwareProgressIndeterminate = false;
            MicrosoftSoftwarePhaseText = "Fehler";
            MicrosoftSoftwareStatusText = exception.Message;
            _ = System.Windows.MessageBox.Show(
                exception.Message,
                "MiWinMa – Microsoft Software",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            NotifyCommandState();
        }
    }

    private void SelectMicrosoftSoftware()
    {
        foreach (var item in MicrosoftSoftwareUpdates.Where(item => item.HasLocalPackage))
        {
            item.IsSelected = true;
        }
        NotifyCommandState();
    }

    private void ClearMicrosoftSoftware()
    {
        foreach (var item in MicrosoftSoftwareUpdates)
        {
            item.IsSelected = false;
        }
        NotifyCommandState();
    }

    /// <summary>
    /// Installs the local packages of the selected rows and warns beforehand when some need an
    /// interactive installer. It reports per-item counts and then rescans the list.
    /// </summary>
    private async Task InstallMicrosoftSoftwareAsync()
    {
        var selected = MicrosoftSoftwareUpdates.Where(item => item.IsSelected && item.HasLocalPackage).ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        var packagePaths = selected.SelectMany(item => item.LocalPackagePaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // This counts selected updates, not package files, so one update with two EXE files adds
        // 1.
        var interactiveCount = selected.Count(item => item.NeedsInteractiveInstaller);
        var prompt = $"{selected.Length} Microsoft-Software-Update(s) mit {packagePaths.Length} Paket(en) installieren?";
        if (interactiveCount > 0)
        {
            prompt += $"\n\n{interactiveCount} Update(s) enthalten EXE/MSI-Pakete. Deren Herstellerdialog kann sichtbar werden, weil nicht jedes Microsoft-EXE denselben Silent-Schalter unterstützt.";
        }

        var answer = MessageBox.Show(prompt, "MiWinMa – Microsoft Software", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        MicrosoftSoftwareProgressValue = 0;
        MicrosoftSoftwareProgressIndeterminate = true;
        MicrosoftSoftwarePhaseText = "Installation vorbereiten";
        MicrosoftSoftwareStatusText = "Bitte warten – Manifest und Microsoft-Updatepakete werden vorbereitet...";

        try
        {
            var progress = new Progress<OfflineUpdateProgress>(update =>
            {
                MicrosoftSoftwarePhaseText = update.Phase;
                if (update.Percent is { } value)
                {
                    MicrosoftSoftwareProgressValue = value;
                    MicrosoftSoftwareProgressIndeterminate = false;
                }
                if (!string.IsNullOrWhiteSpace(update.Detail))
                {
                    MicrosoftSoftwareStatusText = update.Detail;
                }
            });

            // The result carries success, failure and interactive counts plus detail lines, unlike
            // the single OperationResult of the Windows install.
            var result = await _microsoftSoftwareUpdateService.InstallOfflineAsync(packagePaths, PackageFolder, progress);
            MicrosoftSoftwareProgressValue = 100;
            MicrosoftSoftwareProgressIndeterminate = false;
            // The phase shows only the restart flag. Failures appear in the counts and the dialog
            // icon.
            MicrosoftSoftwarePhaseText = result.RestartRequired ? "Neustart erforderlich" : "Fertig";
            MicrosoftSoftwareStatusText = $"{result.SuccessCount} erfolgreich · {result.FailedCount} fehlgeschlagen · {result.InteractiveCount} interaktiv.";

            var summary = string.Join(Environment.NewLine, result.Details.Take(20));
            _ = MessageBox.Show(
                MicrosoftSoftwareStatusText + (string.IsNullOrWhiteSpace(summary) ? string.Empty : "\n\n" + summary),
                "MiWinMa – Microsoft Software",
                MessageBoxButton.OK,
                result.FailedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // The rescan runs while IsBusy is still true. It has no guard, sets and clears the
            // flag itself, and any failure is handled inside it.
            await ScanMicrosoftSoftwareAsync();
        }
        catch (Exception exception)
        {
            _logger.Error("Microsoft-Software-Installation fehlgeschlagen.", exception, "UI");
            MicrosoftSoftwareProgressIndeterminate = false;
            MicrosoftSoftwarePhaseText = "Fehler";
            MicrosoftSoftwareStatusText = exception.Message;
            _ = MessageBox.Show(exception.Message, "MiWinMa – Microsoft Software", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Clears the flag again in case the rescan was not reached, and re-enables the
            // commands.
            IsBusy = false;
            NotifyCommandState();
        }
    }

    /// <summary>
    /// The null-conditional calls let this run before InitializeMicrosoftSoftwareCommands has
    /// assigned the commands.
    /// </summary>
    private void NotifyMicrosoftSoftwareCommandState()
    {
        ScanMicrosoftSoftwareCommand?.NotifyCanExecuteChanged();
        SelectMicrosoftSoftwareCommand?.NotifyCanExecuteChanged();
        ClearMicrosoftSoftwareCommand?.NotifyCanExecuteChanged();
        InstallMicrosoftSoftwareCommand?.NotifyCanExecuteChanged();
    }
}
