/*
 * Hosts the WPF click and double-click handlers of a repair screen for USB devices, networking and
 * Windows itself, and turns each click into a call on the RepairViewModel found in DataContext.
 * Every handler follows the same path: it casts DataContext, returns silently when it is not a
 * RepairViewModel or the required selection, flag or stored report is absent, asks for one or two
 * German Yes/No confirmations whose default button is No, awaits the view model's async method and
 * hands the result to one of two static helpers. State is shared only through the view model: the
 * selected USB group, the selected network adapter, the repair source index and path, and the
 * stored rollback and in-place reports that the start handlers require to be non-null.
 * ShowOperationResult builds the normal result box, ShowRestartNoticeIfNeeded shows a restart
 * notice only for a RequiresRestart state, and each handler picks one, the other or both.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MiWinMa.App.ViewModels;
using Microsoft.Win32;

namespace MiWinMa.App.Views;

public partial class RepairView : UserControl
{
    public RepairView()
    {
        // Loads the view's XAML markup; the controls it defines are built here, before any handler
        // below can run.
        InitializeComponent();
    }

    /// <summary>
    /// Opens a modal details window for the selected USB group and does nothing when there is no
    /// RepairViewModel or no selection. Any exception thrown while building or showing the window
    /// is caught and shown as an error box, so the double-click never lets it escape the handler.
    /// </summary>
    private void UsbDeviceGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The as-cast yields null both when DataContext is unset and when it holds another type,
        // so the single null test below covers both cases.
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        try
        {
            // The window's DataContext is the selected group object itself, so it binds straight
            // to that group's properties; Owner is the window hosting this view, which keeps the
            // dialog above it, and Window.GetWindow returns null when the view is not inside a
            // window.
            var details = new UsbDeviceGroupDetailsWindow
            {
                Owner = Window.GetWindow(this),
                DataContext = viewModel.SelectedUsbGroup
            };

            // ShowDialog blocks this handler until the details window closes, so only one details
            // window can be opened from here at a time.
            details.ShowDialog();
        }
        catch (Exception exception)
        {
            // The exception text follows the fixed German sentence after a blank line, so the user
            // sees both the generic notice and the concrete cause.
            MessageBox.Show(
                "Die Gerätedetails konnten nicht geöffnet werden.\n\n" + exception.Message,
                "MiWinMa – USB/PnP Details",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Removes the stored PnP instances of the selected group after a gate check and one
    /// confirmation. Nothing is displayed here after the awaited call, so any outcome is left to
    /// what the view model shows.
    /// </summary>
    private async void RemoveSelectedUsb_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        // The group is read once so the gate check and the dialog text both describe the same
        // object, even though SelectedUsbGroup is read again from the view model later.
        var group = viewModel.SelectedUsbGroup;

        // When CanSafeCleanup is false the user only gets a warning box and is never asked to
        // confirm, so the view model method is not reached at all.
        if (!group.CanSafeCleanup)
        {
            MessageBox.Show(
                "Diese physische Gerätegruppe ist nicht für die sichere Altgerätebereinigung freigegeben.",
                "MiWinMa – USB/PnP",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The text interpolates the group's name and FunctionCount; with FunctionCount 3 the line
        // reads "3 gespeicherte PnP-Funktion(en)". MessageBoxResult.No as default result makes No
        // the default button, so pressing Enter declines.
        var result = MessageBox.Show(
            $"Physisches Altgerät wirklich vollständig entfernen?\n\n" +
            $"{group.Name}\n" +
            $"{group.FunctionCount} gespeicherte PnP-Funktion(en)\n\n" +
            "MiWinMa prüft unmittelbar vor der Änderung die gesamte Gerätegruppe erneut. " +
            "Es werden nur die gespeicherten PnP-Instanzen entfernt; Treiberpakete im DriverStore bleiben erhalten.",
            "MiWinMa – physisches Altgerät entfernen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        // Any answer other than Yes, including No, ends the handler without touching the device.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Awaiting keeps the UI thread free while the removal runs; an exception from this call is
        // not caught in this async void handler.
        await viewModel.RemoveSelectedUsbAsync();
    }



    /// <summary>
    /// Asks the Windows PnP tree to re-detect the whole selected USB device. Only the group's name
    /// and FunctionCount feed the dialog; there is no Can flag check in this handler.
    /// </summary>
    private async void ReenumerateUsbBranch_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        var group = viewModel.SelectedUsbGroup;

        var confirmation = MessageBox.Show(
            $"Gesamtes physisches USB-Gerät neu erkennen lassen?\n\n" +
            $"{group.Name}\n" +
            $"Windows führt dafür {group.FunctionCount} PnP-Funktion(en).\n\n" +
            "MiWinMa verwendet den gemeinsamen Root-Devnode und seinen aktiven Parent-Hub. " +
            "Die einzelnen Unterfunktionen müssen nicht separat repariert werden.",
            "MiWinMa – USB-Gerätereparatur",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The result goes only to the restart notice, so success, warning or failure states show
        // no dialog from this handler; only RequiresRestart does.
        var result = await viewModel.ReenumerateSelectedUsbBranchAsync();
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Restarts the selected physical USB device as one unit; the flow matches the re-detect
    /// handler: selection guard, one confirmation, then only the restart notice.
    /// </summary>
    private async void RestartSelectedUsb_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        var group = viewModel.SelectedUsbGroup;

        var confirmation = MessageBox.Show(
            $"Gesamtes physisches USB-Gerät neu starten?\n\n" +
            $"{group.Name}\n" +
            $"{group.FunctionCount} Windows-PnP-Funktion(en) werden als Einheit behandelt.\n\n" +
            "MiWinMa startet den gemeinsamen Root-Devnode. Die Funktionen des Geräts können dabei " +
            "kurz verschwinden und werden anschließend neu erkannt.",
            "MiWinMa – USB-Gerätereparatur",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // As with re-detection, only a RequiresRestart result produces a dialog here.
        var result = await viewModel.RestartSelectedUsbAsync();
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Removes and re-creates the selected group's device instances. The group's CanDeepReinstall
    /// flag gates the action, and when it is false the group's own DeepReinstallReason text is
    /// shown as the warning instead of a confirmation.
    /// </summary>
    private async void DeepReinstallUsb_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        var group = viewModel.SelectedUsbGroup;

        if (!group.CanDeepReinstall)
        {
            MessageBox.Show(
                group.DeepReinstallReason,
                "MiWinMa – USB Deep Repair",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The HID warning is appended only when the group reports an active input function;
        // otherwise string.Empty leaves the confirmation ending after the snapshot sentence.
        var hidWarning = group.HasActiveHid
            ? "\n\nHinweis: Dieses Gerät enthält eine aktive HID-/Eingabefunktion. " +
              "Maus oder Tastatur kann während der automatischen Neuerkennung kurz ausfallen."
            : string.Empty;

        var confirmation = MessageBox.Show(
            $"Physisches Gerät vollständig aus dem Windows-PnP-Baum entfernen und neu einrichten?\n\n" +
            $"{group.Name}\n" +
            $"{group.FunctionCount} PnP-Funktion(en)\n\n" +
            "MiWinMa entfernt die Geräteinstanzen dieser Gruppe und lässt den vorhandenen Parent-Hub sie neu erkennen. " +
            "Treiberpakete im DriverStore werden NICHT gelöscht. Vorher wird ein Snapshot und eine Transaktion angelegt." +
            hidWarning,
            "MiWinMa – Gerät tief neu einrichten",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The result is passed only to the restart notice, so any state other than RequiresRestart
        // shows nothing here.
        var result = await viewModel.DeepReinstallSelectedUsbAsync();
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Rebuilds the shared parent hub of the selected group and needs two separate Yes answers.
    /// Apart from the selection guard, this handler performs no gate check; the group supplies only
    /// the name shown as the starting point.
    /// </summary>
    private async void RebuildUsbHub_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        var group = viewModel.SelectedUsbGroup;

        var confirmation = MessageBox.Show(
            "Parent-Hub / USB-Port-Zweig tief neu aufbauen?\n\n" +
            $"Ausgangspunkt: {group.Name}\n\n" +
            "Dabei wird der gemeinsame USB-Hub als PnP-Geräteinstanz entfernt und unmittelbar über seinen Hostcontroller neu erkannt. " +
            "ALLE Geräte an diesem Hub können dabei kurzfristig verschwinden. Maus und Tastatur können vorübergehend nicht reagieren.\n\n" +
            "MiWinMa entfernt den Hostcontroller NICHT und löscht KEINE Treiberpakete. Aktive Datenträger sowie schützenswerte Drucker-, Netzwerk-, Bluetooth-, Kamera- und Spezialtreiber-Geräte blockieren diesen Vorgang automatisch.",
            "MiWinMa – USB Hub Deep Repair",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The second, shorter confirmation is independent of the first: declining either one ends
        // the handler before the view model is called.
        var finalConfirmation = MessageBox.Show(
            "Deep Repair Stufe 2 jetzt wirklich starten?\n\n" +
            "Während der automatischen Hub-Neuerkennung bitte den PC nicht ausschalten.",
            "MiWinMa – letzte Bestätigung",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (finalConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Only a RequiresRestart result leads to a dialog after the hub rebuild.
        var result = await viewModel.RebuildSelectedUsbHubAsync();
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Resets the whole USB host controller branch above the selected group. Unlike the hub
    /// rebuild, it is gated by the view model's CanResetSelectedUsbController flag, and when that
    /// is false the view model's UsbDeepRepair3Hint text is shown as a warning.
    /// </summary>
    private async void ResetUsbController_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null || viewModel.SelectedUsbGroup is null)
        {
            return;
        }

        // The group is needed here only for its name in the first confirmation text.
        var group = viewModel.SelectedUsbGroup;

        if (!viewModel.CanResetSelectedUsbController)
        {
            MessageBox.Show(
                viewModel.UsbDeepRepair3Hint,
                "MiWinMa – USB Hostcontroller Deep Repair",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var confirmation = MessageBox.Show(
            "Kompletten USB-Hostcontroller-Zweig zurücksetzen?\n\n" +
            $"Ausgangspunkt: {group.Name}\n\n" +
            "Dabei werden der zuständige USB-Hostcontroller und ALLE darunterliegenden Root-Hubs/Geräte kontrolliert gestoppt und anschließend automatisch neu gestartet. USB-Maus und USB-Tastatur können vorübergehend vollständig ausfallen. USB-Audio, Bluetooth und USB-Netzwerk können kurz getrennt werden.\n\n" +
            "MiWinMa löscht KEINE Treiberpakete. Bei einem OEM-Controller-Treiber wird vor der Änderung ein Export versucht. Aktive USB-Datenträger sperren die Funktion automatisch.",
            "MiWinMa – Deep Repair Stufe 3",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The final confirmation repeats the instructions about removable USB media and power; a
        // No here still stops everything, even after the first Yes.
        var finalConfirmation = MessageBox.Show(
            "LETZTE BESTÄTIGUNG\n\n" +
            "Bitte alle USB-Sticks, USB-Festplatten und andere USB-Datenträger vorher sicher auswerfen und abziehen.\n\n" +
            "Während des Controller-Resets den PC NICHT ausschalten, auch wenn Maus und Tastatur kurz nicht reagieren.\n\n" +
            "Hostcontroller-Reset jetzt starten?",
            "MiWinMa – Hostcontroller wirklich zurücksetzen?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (finalConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // As with the other USB actions, only a RequiresRestart result produces a dialog.
        var result = await viewModel.ResetSelectedUsbControllerAsync();
        ShowRestartNoticeIfNeeded(result);
    }



    /// <summary>
    /// Runs the first network repair stage immediately with no confirmation; only a RepairViewModel
    /// is required, not an adapter selection.
    /// </summary>
    private async void RepairNetworkCaches_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var result = await viewModel.RepairNetworkCachesAsync();
        // ShowOperationResult itself ignores a null result, so no check is needed before this
        // call.
        ShowOperationResult(result, "MiWinMa – Netzwerk Stufe 1");
    }

    /// <summary>
    /// Renews the DHCP lease of the selected network adapter after one confirmation.
    /// </summary>
    private async void RenewDhcp_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        // The null-conditional test is true both when DataContext is not a RepairViewModel and
        // when no adapter is selected, so one condition guards both.
        if (viewModel?.SelectedNetworkAdapter is null)
        {
            return;
        }

        var adapter = viewModel.SelectedNetworkAdapter;

        // The adapter's Name and Description appear on separate lines so the user can tell
        // similarly named adapters apart before confirming.
        var confirmation = MessageBox.Show(
            $"DHCP-Lease dieses Adapters erneuern?\n\n" +
            $"{adapter.Name}\n{adapter.Description}\n\n" +
            "Die Verbindung kann dabei kurz unterbrochen werden. " +
            "MiWinMa erstellt vorher einen vollständigen Netzwerk-Snapshot. " +
            "Statische Adapter werden von dieser Funktion nicht verändert.",
            "MiWinMa – DHCP-Lease erneuern",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The result goes to the normal result box with its state icon; this handler never shows
        // the restart notice.
        var result = await viewModel.RenewSelectedDhcpAsync();
        ShowOperationResult(result, "MiWinMa – DHCP-Reparatur");
    }

    /// <summary>
    /// Resets the Winsock catalog after one warning-level confirmation; the comment at the result
    /// check describes which dialog follows.
    /// </summary>
    private async void ResetWinsock_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            "Winsock-Katalog wirklich zurücksetzen?\n\n" +
            "MiWinMa sichert vorher die Netzwerk-Konfiguration und erzeugt zusätzlich einen Winsock-Dump. " +
            "Der Reset kann benutzerdefinierte Layered Service Provider von VPN-, Filter- oder Security-Software entfernen.\n\n" +
            "Nach erfolgreichem Reset ist ein Windows-Neustart erforderlich.",
            "MiWinMa – Winsock-Reparatur",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await viewModel.ResetWinsockAsync();
        // Winsock and the update cache pick exactly one dialog: the restart notice for
        // RequiresRestart, otherwise the normal result box, which also swallows a null result.
        if (result is not null &&
            result.State == MiWinMa.Core.Results.OperationState.RequiresRestart)
        {
            ShowRestartNoticeIfNeeded(result);
        }
        else
        {
            ShowOperationResult(result, "MiWinMa – Winsock-Reparatur");
        }
    }

    /// <summary>
    /// Shows a Windows component health diagnosis with no confirmation; a null report ends the
    /// handler without any dialog.
    /// </summary>
    private async void DiagnoseWindows_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var report = await viewModel.DiagnoseWindowsAsync();
        if (report is null)
        {
            return;
        }

        // The message is the report's StateText, a blank line, then its Summary.
        var message = report.StateText + "\n\n" + report.Summary;

        // The icon follows the health state: Healthy shows information, Repairable a warning,
        // NotRepairable and Error an error, and any other state falls back to a warning.
        MessageBox.Show(
            message,
            "MiWinMa – Windows-Diagnose",
            MessageBoxButton.OK,
            report.State switch
            {
                MiWinMa.Repair.WindowsComponentHealthState.Healthy => MessageBoxImage.Information,
                MiWinMa.Repair.WindowsComponentHealthState.Repairable => MessageBoxImage.Warning,
                MiWinMa.Repair.WindowsComponentHealthState.NotRepairable => MessageBoxImage.Error,
                MiWinMa.Repair.WindowsComponentHealthState.Error => MessageBoxImage.Error,
                _ => MessageBoxImage.Warning
            });
    }

    /// <summary>
    /// Runs the DISM scan without asking first; the result box title names the scan.
    /// </summary>
    private async void ScanWindowsHealth_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var result = await viewModel.ScanWindowsHealthAsync();
        ShowOperationResult(result, "MiWinMa – DISM ScanHealth");
    }

    /// <summary>
    /// Runs DISM RestoreHealth after one warning-level confirmation and shows the result in the
    /// normal result box only.
    /// </summary>
    private async void RestoreWindowsHealth_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            "Windows-Komponentenspeicher jetzt mit DISM RestoreHealth reparieren?\n\n" +
            "MiWinMa erstellt vorher einen Diagnose-Snapshot und eine Transaktion. DISM kann beschädigte " +
            "Komponenten durch saubere Dateien aus der konfigurierten Windows-Reparaturquelle ersetzen.\n\n" +
            "Den PC während der Reparatur nicht ausschalten.",
            "MiWinMa – DISM RestoreHealth",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await viewModel.RestoreWindowsHealthAsync();
        ShowOperationResult(result, "MiWinMa – DISM RestoreHealth");
    }

    /// <summary>
    /// Runs SFC after a confirmation that uses the question icon rather than a warning; the result
    /// is shown through the normal result box.
    /// </summary>
    private async void RunWindowsSfc_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            "Windows-Systemdateien jetzt mit SFC /scannow prüfen und bei Bedarf reparieren?\n\n" +
            "SFC kann beschädigte geschützte Systemdateien automatisch aus dem Windows-Komponentenspeicher ersetzen. " +
            "MiWinMa protokolliert den Vorgang als Transaktion.",
            "MiWinMa – SFC /scannow",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await viewModel.RunWindowsSfcAsync();
        ShowOperationResult(result, "MiWinMa – SFC /scannow");
    }

    /// <summary>
    /// Shows a Windows Update diagnosis with no confirmation; a null report ends the handler
    /// silently.
    /// </summary>
    private async void DiagnoseWindowsUpdate_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var report = await viewModel.DiagnoseWindowsUpdateAsync();
        if (report is null)
        {
            return;
        }

        var message = report.StateText + "\n\n" + report.Summary;

        // The message layout matches the Windows diagnosis: StateText, blank line, Summary.
        // Healthy maps to information, Attention to warning, Broken to error, and any other state
        // to warning.
        MessageBox.Show(
            message,
            "MiWinMa – Windows Update",
            MessageBoxButton.OK,
            report.State switch
            {
                MiWinMa.Repair.WindowsUpdateHealthState.Healthy => MessageBoxImage.Information,
                MiWinMa.Repair.WindowsUpdateHealthState.Attention => MessageBoxImage.Warning,
                MiWinMa.Repair.WindowsUpdateHealthState.Broken => MessageBoxImage.Error,
                _ => MessageBoxImage.Warning
            });
    }

    /// <summary>
    /// Restarts the Windows Update services immediately, with no confirmation, and shows the result
    /// box.
    /// </summary>
    private async void RestartWindowsUpdateServices_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var result = await viewModel.RestartWindowsUpdateServicesAsync();
        ShowOperationResult(
            result,
            "MiWinMa – Windows-Update-Dienste");
    }

    /// <summary>
    /// Rebuilds the Windows Update cache after one warning-level confirmation; the dialog that
    /// follows depends on the result state as described at the result check.
    /// </summary>
    private async void ResetWindowsUpdateCache_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            "Windows-Update-Cache tief neu aufbauen?\n\n" +
            "MiWinMa stoppt BITS, Windows Update und die Kryptografiedienste, benennt " +
            "SoftwareDistribution und catroot2 als Rollback-Sicherung um und startet die " +
            "Dienste anschließend wieder.\n\n" +
            "Installierte Updates werden NICHT deinstalliert. Der in Windows angezeigte " +
            "Update-Verlauf kann nach dem Neuaufbau zunächst leer bzw. neu aufgebaut erscheinen. " +
            "Den PC während des Vorgangs nicht ausschalten.",
            "MiWinMa – Windows Update reparieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await viewModel.ResetWindowsUpdateCacheAsync();
        // Same single-dialog rule as the Winsock reset: RequiresRestart goes to the restart notice
        // only, every other result to the normal result box.
        if (result is not null &&
            result.State == MiWinMa.Core.Results.OperationState.RequiresRestart)
        {
            ShowRestartNoticeIfNeeded(result);
        }
        else
        {
            ShowOperationResult(
                result,
                "MiWinMa – Windows-Update-Cache");
        }
    }

    /// <summary>
    /// Cleans up the component store after one confirmation and shows the result in the normal
    /// result box.
    /// </summary>
    private async void CleanupWindowsComponentStore_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            "Windows-Komponentenspeicher jetzt bereinigen?\n\n" +
            "MiWinMa verwendet DISM /StartComponentCleanup – ausdrücklich OHNE /ResetBase. " +
            "Überholte ersetzte Komponenten werden entfernt; der PC darf währenddessen nicht ausgeschaltet werden.\n\n" +
            "Vorher wird ein Windows-Diagnose-Snapshot und eine MiWinMa-Transaktion angelegt.",
            "MiWinMa – WinSxS bereinigen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await viewModel.CleanupWindowsComponentStoreAsync();
        ShowOperationResult(result, "MiWinMa – Komponentenspeicher");
    }

    /// <summary>
    /// Lets the user pick an ISO, WIM or ESD file and asks the view model to analyze it. When
    /// CanSelectWindowsRepairSource is false, or DataContext is not a RepairViewModel, the handler
    /// returns without any message.
    /// </summary>
    private async void SelectWindowsRepairSource_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The pattern match declares viewModel, and because the condition uses ||, viewModel is
        // definitely assigned after the early return.
        if (DataContext is not RepairViewModel viewModel ||
            !viewModel.CanSelectWindowsRepairSource)
        {
            return;
        }

        // The four filter entries are label and pattern pairs separated by '|'; the first,
        // combined ISO/WIM/ESD entry is preselected by default. Multiselect false means FileName
        // holds exactly one path.
        var dialog = new OpenFileDialog
        {
            Title = "Windows-Reparaturquelle auswählen",
            Filter =
                "Windows-Reparaturquellen (*.iso;*.wim;*.esd)|*.iso;*.wim;*.esd|" +
                "ISO-Dateien (*.iso)|*.iso|" +
                "Windows Images (*.wim;*.esd)|*.wim;*.esd|" +
                "Alle Dateien (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and both false and null are treated as cancelled;
        // only true continues.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // A null report means the analysis produced nothing usable, and the error box then shows
        // the view model's WindowsRepairSourceStatusText instead of a report summary.
        var report = await viewModel.AnalyzeWindowsRepairSourceAsync(dialog.FileName);
        if (report is null)
        {
            MessageBox.Show(
                viewModel.WindowsRepairSourceStatusText,
                "MiWinMa – Reparaturquelle",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        // The icon depends only on RecommendedIndex: information when the report has one, a
        // warning when it is null, even though the summary is shown in both cases.
        MessageBox.Show(
            report.Summary,
            "MiWinMa – Reparaturquelle geprüft",
            MessageBoxButton.OK,
            report.RecommendedIndex is not null
                ? MessageBoxImage.Information
                : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Repairs the component store from the previously analyzed local source. It returns silently
    /// unless CanRestoreWindowsFromSource is true and WindowsRepairSourceIndex holds a value.
    /// </summary>
    private async void RestoreWindowsFromSource_Click(
        object sender,
        RoutedEventArgs e)
    {
        var viewModel = DataContext as RepairViewModel;
        if (viewModel is null ||
            !viewModel.CanRestoreWindowsFromSource ||
            viewModel.WindowsRepairSourceIndex is null)
        {
            return;
        }

        // Reading .Value is valid here because the guard above has already returned when the index
        // is null.
        var index = viewModel.WindowsRepairSourceIndex.Value;

        // The dialog shows the stored source path and the index, for example "Index: 6", so the
        // user confirms exactly which image will be used.
        var confirmation = MessageBox.Show(
            $"Windows-Komponentenspeicher mit der geprüften lokalen Quelle reparieren?\n\n" +
            $"Quelle: {viewModel.WindowsRepairSourcePath}\n" +
            $"Index: {index}\n\n" +
            "MiWinMa prüft die Quelle unmittelbar vor dem Start erneut. DISM wird mit /LimitAccess ausgeführt " +
            "und verwendet nur diese Quelle. Der PC darf während der Reparatur nicht ausgeschaltet werden.",
            "MiWinMa – DISM mit lokaler Quelle",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The result is shown only in the normal result box; this handler does not show the
        // restart notice.
        var result = await viewModel.RestoreWindowsFromSourceAsync();
        ShowOperationResult(result, "MiWinMa – Lokale DISM-Reparatur");
    }


    /// <summary>
    /// Checks whether a return to the previous Windows installation is available; it is gated by
    /// CanCheckWindowsRollback and returns silently when the report is null.
    /// </summary>
    private async void DiagnoseWindowsRollback_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not RepairViewModel viewModel ||
            !viewModel.CanCheckWindowsRollback)
        {
            return;
        }

        var report = await viewModel.DiagnoseWindowsRollbackAsync();
        if (report is null)
        {
            return;
        }

        // Only the report's Available flag picks the icon: information when a rollback is
        // available, warning otherwise.
        MessageBox.Show(
            report.Summary,
            "MiWinMa – Windows-Rollback",
            MessageBoxButton.OK,
            report.Available
                ? MessageBoxImage.Information
                : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Prepares a return to the previous Windows installation from the report the view model
    /// already holds. It requires CanStartWindowsRollback and a non-null WindowsRollbackReport, and
    /// it reads the stored report rather than running a new check.
    /// </summary>
    private async void InitiateWindowsRollback_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not RepairViewModel viewModel ||
            !viewModel.CanStartWindowsRollback ||
            viewModel.WindowsRollbackReport is null)
        {
            return;
        }

        var report = viewModel.WindowsRollbackReport;

        // When PreviousVersion is null the target line falls back to the generic German "vorherige
        // Installation"; PreviousSupportText is shown as a separate line below it.
        var confirmation = MessageBox.Show(
            $"Zur vorherigen Windows-Installation zurückkehren?\n\n" +
            $"Aktuell: {report.CurrentVersion}\n" +
            $"Ziel: {report.PreviousVersion ?? "vorherige Installation"}\n" +
            $"{report.PreviousSupportText}\n\n" +
            "MiWinMa erstellt vorher einen System-Snapshot und exportiert alle Drittanbieter-Treiber. " +
            "Windows wird mit /NoRestart vorbereitet; MiWinMa startet den PC NICHT automatisch neu.",
            "MiWinMa – Windows-Rollback vorbereiten",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Only the OutOfSupport state adds a second confirmation, shown with the error icon; every
        // other support state goes straight to the view model call after the first Yes.
        if (report.PreviousSupportState ==
                MiWinMa.Repair.WindowsSupportState.OutOfSupport)
        {
            var outsideSupportConfirmation = MessageBox.Show(
                "ACHTUNG: Die Zielversion liegt außerhalb des regulären Microsoft-Supports.\n\n" +
                report.PreviousSupportText +
                "\n\nRollback trotzdem vorbereiten?",
                "MiWinMa – Zielversion außerhalb des Supports",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error,
                MessageBoxResult.No);

            if (outsideSupportConfirmation != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Both dialogs can appear here: the operation result first, then the restart notice if the
        // state is RequiresRestart. That state shows the same Message and Details twice.
        var result = await viewModel.InitiateWindowsRollbackAsync();
        ShowOperationResult(result, "MiWinMa – Windows-Rollback");
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Runs only the Windows Setup compatibility scan for an in-place repair, gated by
    /// CanCheckWindowsInPlace. A null report shows the view model's WindowsInPlaceStatusText as an
    /// error.
    /// </summary>
    private async void AnalyzeWindowsInPlace_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not RepairViewModel viewModel ||
            !viewModel.CanCheckWindowsInPlace)
        {
            return;
        }

        var report = await viewModel.AnalyzeWindowsInPlaceAsync();
        if (report is null)
        {
            MessageBox.Show(
                viewModel.WindowsInPlaceStatusText,
                "MiWinMa – In-Place-Prüfung",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        // The message appends the setup exit code in hex and the compatibility log path to the
        // summary. The icon is a warning whenever the support state is OutOfSupport; otherwise it
        // is information when automatic repair or interactive downgrade can start, and a warning
        // when neither can. Example: in support, CanStartAutomaticRepair false,
        // CanStartInteractiveDowngrade true gives information.
        MessageBox.Show(
            report.Summary +
            "\n\nSetup-Exitcode: " + report.CompatibilityExitCodeHex +
            "\nKompatibilitätslog: " + report.CompatibilityLogPath +
            "\n\nDies war nur der Windows-Setup-Kompatibilitätsscan. Es wurde keine Windows-Installation gestartet.",
            "MiWinMa – In-Place/Hardcore geprüft",
            MessageBoxButton.OK,
            report.SupportState == MiWinMa.Repair.WindowsSupportState.OutOfSupport
                ? MessageBoxImage.Warning
                : report.CanStartAutomaticRepair || report.CanStartInteractiveDowngrade
                    ? MessageBoxImage.Information
                    : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Starts the in-place repair from the stored WindowsInPlaceReport. It requires
    /// CanStartWindowsInPlace and a non-null report, and it asks for a second confirmation only
    /// when the target is OutOfSupport.
    /// </summary>
    private async void StartWindowsInPlace_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not RepairViewModel viewModel ||
            !viewModel.CanStartWindowsInPlace ||
            viewModel.WindowsInPlaceReport is null)
        {
            return;
        }

        var report = viewModel.WindowsInPlaceReport;

        // ModeText, TargetRelease, ImageName and SupportText all come from the stored report, so
        // the dialog describes the image that the earlier compatibility scan examined.
        var confirmation = MessageBox.Show(
            $"Windows In-Place-/Hardcore-Reparatur vorbereiten?\n\n" +
            $"Modus: {report.ModeText}\n" +
            $"Ziel: {report.TargetRelease} – {report.ImageName}\n" +
            $"{report.SupportText}\n\n" +
            "Windows Setup hat den Pfad 'Apps + Daten behalten' im Kompatibilitätsscan freigegeben. " +
            "MiWinMa sichert vorher Treiber und Systemzustand und startet Setup mit /NoReboot.\n\n" +
            "Während der Setup-Vorbereitung den PC nicht ausschalten.",
            "MiWinMa – In-Place/Hardcore-Reparatur",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        if (report.SupportState ==
            MiWinMa.Repair.WindowsSupportState.OutOfSupport)
        {
            var outsideSupportConfirmation = MessageBox.Show(
                "Die gewählte Windows-Version liegt außerhalb des regulären Microsoft-Supports.\n\n" +
                report.SupportText +
                "\n\nReparatur mit dieser Version trotzdem vorbereiten?",
                "MiWinMa – Supportwarnung",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error,
                MessageBoxResult.No);

            if (outsideSupportConfirmation != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Both helpers run in order, so a RequiresRestart result produces the result box and then
        // the restart notice; any other state produces only the result box.
        var result = await viewModel.StartWindowsInPlaceAsync();
        ShowOperationResult(result, "MiWinMa – In-Place/Hardcore-Reparatur");
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Opens Windows Setup interactively for an older version. It uses the same stored
    /// WindowsInPlaceReport as the in-place repair but is gated by CanStartWindowsDowngrade, and an
    /// OutOfSupport target adds a final error-icon confirmation.
    /// </summary>
    private async void StartWindowsDowngrade_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not RepairViewModel viewModel ||
            !viewModel.CanStartWindowsDowngrade ||
            viewModel.WindowsInPlaceReport is null)
        {
            return;
        }

        var report = viewModel.WindowsInPlaceReport;

        // The dialog shows only the target release, image name and support text; unlike the
        // in-place dialog, it has no mode line.
        var confirmation = MessageBox.Show(
            $"Ältere Windows-Version interaktiv öffnen?\n\n" +
            $"Ziel: {report.TargetRelease} – {report.ImageName}\n" +
            $"{report.SupportText}\n\n" +
            "WICHTIG: Windows unterstützt einen Downgrade nicht als normalen In-Place-Upgradepfad " +
            "mit garantiertem Erhalt aller Apps. MiWinMa erzwingt deshalb KEINE Beibehaltungsoption. " +
            "Windows Setup wird interaktiv geöffnet und zeigt selbst an, was tatsächlich behalten werden kann.\n\n" +
            "Wenn Windows Setup nur 'Nichts' oder eine unerwünschte Option anbietet, den Vorgang abbrechen.",
            "MiWinMa – Interaktiver Windows-Downgrade",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        if (report.SupportState ==
            MiWinMa.Repair.WindowsSupportState.OutOfSupport)
        {
            var outsideSupportConfirmation = MessageBox.Show(
                "LETZTE WARNUNG: Die gewählte Downgrade-Version liegt außerhalb des regulären Microsoft-Supports.\n\n" +
                report.SupportText +
                "\n\nDowngrade-Setup trotzdem öffnen?",
                "MiWinMa – Downgrade außerhalb des Supports",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error,
                MessageBoxResult.No);

            if (outsideSupportConfirmation != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var result = await viewModel.StartWindowsDowngradeAsync();
        // As with rollback, a RequiresRestart result shows both the result box and the restart
        // notice.
        ShowOperationResult(result, "MiWinMa – Windows-Downgrade");
        ShowRestartNoticeIfNeeded(result);
    }

    /// <summary>
    /// Shows an operation result as one message box; a null result shows nothing. Only Success
    /// gets the information icon; Warning and RequiresRestart get a warning, and every other
    /// state gets an error icon.
    /// </summary>
    private static void ShowOperationResult(
        MiWinMa.Core.Results.OperationResult? result,
        string title)
    {
        // A null result returns before any dialog, which is why handlers can pass view model
        // results here without checking them first.
        if (result is null)
        {
            return;
        }

        var message = result.Message;
        // Details are appended only when they hold non-whitespace text, so Message "A" with
        // Details "  " shows just "A", while Details "B" gives "A", a blank line, then "B".
        if (!string.IsNullOrWhiteSpace(result.Details))
        {
            message += "\n\n" + result.Details;
        }

        var image = result.State switch
        {
            MiWinMa.Core.Results.OperationState.Success => MessageBoxImage.Information,
            MiWinMa.Core.Results.OperationState.Warning => MessageBoxImage.Warning,
            MiWinMa.Core.Results.OperationState.RequiresRestart => MessageBoxImage.Warning,
            _ => MessageBoxImage.Error
        };

        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            image);
    }

    /// <summary>
    /// Shows the restart notice only for RequiresRestart; any other state, or a null result, shows
    /// nothing. Unlike ShowOperationResult, Details are concatenated unchecked, so a null or empty
    /// Details still leaves the blank-line separators in the text.
    /// </summary>
    private static void ShowRestartNoticeIfNeeded(
        MiWinMa.Core.Results.OperationResult? result)
    {
        if (result is null ||
            result.State != MiWinMa.Core.Results.OperationState.RequiresRestart)
        {
            return;
        }

        // Because null concatenates as an empty string, Message "M" with null Details yields "M"
        // followed by four line breaks and then the fixed German restart notice.
        MessageBox.Show(
            result.Message + "\n\n" + result.Details + "\n\n" +
            "Bitte Windows neu starten. Nach dem Neustart bleibt die MiWinMa-Transaktion offen, " +
            "bis die technische Prüfung und anschließend Ihre manuelle Bestätigung erfolgreich sind.",
            "MiWinMa – Neustart erforderlich",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }


}
