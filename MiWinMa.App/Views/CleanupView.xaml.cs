/*
 * Code-behind for the cleanup page that turns four button clicks into guarded, confirmed cleanup
 * runs on the section view models reached through a CleanupViewModel in DataContext. Each handler
 * follows the same order. First it returns unless the section can act and is idle. Next it offers
 * an elevated restart when administrator rights are needed and missing. Then it builds a German
 * confirmation text, with a capped preview where there is a selection, and finally it awaits the
 * section's async action. A No answer always returns before anything is changed. The app and
 * registry handlers also show a summary dialog built from the returned result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MiWinMa.Core.Security;
using MiWinMa.App.ViewModels;

namespace MiWinMa.App.Views;

public partial class CleanupView : System.Windows.Controls.UserControl
{
    public CleanupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cleans the selected software caches; checking IsBusy first makes a second click during a
    /// running clean do nothing.
    /// </summary>
    private async void CleanSelectedSoftware_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not CleanupViewModel viewModel)
        {
            return;
        }

        var softwareCleanup = viewModel.SoftwareCleanup;

        if (!softwareCleanup.CanClean || softwareCleanup.IsBusy)
        {
            return;
        }

        // Elevation is offered only when the chosen areas need it and the process is not already
        // elevated. Whatever the answer, the handler then returns without cleaning.
        if (softwareCleanup.RequiresAdministratorForSelection && !softwareCleanup.IsAdministrator)
        {
            // The default result is No, so pressing Enter declines the restart instead of
            // relaunching.
            var answer = System.Windows.MessageBox.Show(
                "Mindestens ein ausgewählter Bereinigungsbereich benötigt Administratorrechte.\n\nMiWinMa jetzt als Administrator neu starten?",
                "MiWinMa – Administratorrechte",
                MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);

            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                if (softwareCleanup.TryRestartElevated())
                {
                    // Shutdown is called only when TryRestartElevated returns true; on false this
                    // instance keeps running and shows the error box below.
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                System.Windows.MessageBox.Show(
                    "Der Neustart mit Administratorrechten konnte nicht gestartet werden.",
                    "MiWinMa – Administratorrechte",
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            return;
        }

        // The selection is copied into an array once, so the orange count, the preview and the
        // length check all work on the same set of items.
        var selectedItems = softwareCleanup.Items
            .Where(x => x.IsSelected)
            .ToArray();
        // Orange-risk items are counted so the dialog can point out that they were chosen
        // on purpose.
        var cautiousItems = selectedItems.Count(x => x.Risk == RiskLevel.Orange);

        // The preview lists at most eight entries as name and size text; with 11 selected items it
        // shows eight lines and then one line counting the remaining 3.
        var preview = string.Join(
            "\n",
            selectedItems
                .Take(8)
                .Select(x => "• " + x.Name + " – " + x.SizeText));

        if (selectedItems.Length > 8)
        {
            preview += $"\n• ... und {selectedItems.Length - 8} weitere";
        }

        var cautiousSection = cautiousItems > 0
            ? $"\n\nHinweis: {cautiousItems} orange markierte(r) Bereich(e) wurden ausdrücklich mit ausgewählt."
            : string.Empty;

        // The message joins the view model's SelectionText, the preview and the optional orange
        // note, and defaults to No so Enter does not start the clean.
        var confirmation = System.Windows.MessageBox.Show(
            "Die ausgewählten Software-Caches und temporären Dateien jetzt bereinigen?\n\n" +
            softwareCleanup.SelectionText + "\n\n" +
            preview + cautiousSection + "\n\n" +
            "MiWinMa analysiert unmittelbar vor dem Löschen erneut. Gesperrte Dateien werden übersprungen; laufende Programme werden nicht beendet. Vor der Änderung wird ein lokales Manifest der Löschkandidaten gespeichert.",
            "MiWinMa – Software bereinigen",
            MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The outcome is not read here, so no summary dialog follows, unlike the app and registry
        // handlers.
        await softwareCleanup.CleanSelectedAsync();
    }

    /// <summary>
    /// Removes every hardware instance that the view model counts as safe, not a user selection. It
    /// needs SafeCount above zero and an idle section. Unlike the other handlers, it asks for
    /// elevation whenever the process is not elevated, whatever is listed.
    /// </summary>
    private async void RemoveAllUnusedHardware_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not CleanupViewModel viewModel)
        {
            return;
        }

        var hardwareCleanup = viewModel.HardwareCleanup;

        if (hardwareCleanup.SafeCount <= 0 || hardwareCleanup.IsBusy)
        {
            return;
        }

        if (!hardwareCleanup.IsAdministrator)
        {
            var answer = System.Windows.MessageBox.Show(
                "Für die PnP-Altgerätebereinigung sind Administratorrechte erforderlich.\n\nMiWinMa jetzt als Administrator neu starten?",
                "MiWinMa – Administratorrechte",
                MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);

            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                if (hardwareCleanup.TryRestartElevated())
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                System.Windows.MessageBox.Show(
                    "Der Neustart mit Administratorrechten konnte nicht gestartet werden.",
                    "MiWinMa – Administratorrechte",
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            return;
        }

        // Only the count is shown, for example four qualifying devices appear as "Freigegeben: 4";
        // hardware gets no preview list.
        var confirmation = System.Windows.MessageBox.Show(
            "Alle eindeutig unkritischen, derzeit NICHT vorhandenen Hardwareinstanzen entfernen?\n\n" +
            $"Freigegeben: {hardwareCleanup.SafeCount} physische Altgeräte\n\n" +
            "MiWinMa analysiert unmittelbar vor der Änderung erneut. Orange und rote Einträge werden NICHT entfernt. Treiberpakete bleiben im DriverStore; beim erneuten Anschließen richtet Windows Standardgeräte neu ein.",
            "MiWinMa – ungenutzte Hardware bereinigen",
            MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The removal's outcome is not read here, so no summary dialog follows.
        await hardwareCleanup.RemoveAllSafeAsync();
    }

    /// <summary>
    /// Uninstalls the selected apps, then reports removed, failed and skipped counts.
    /// </summary>
    private async void RemoveSelectedApps_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not CleanupViewModel viewModel)
        {
            return;
        }

        var appsCleanup = viewModel.AppsCleanup;

        if (!appsCleanup.CanRemove || appsCleanup.IsBusy)
        {
            return;
        }

        // Only items whose own CanRemove is true are kept, so other selected entries never reach
        // the preview or the counts. If none remain, the click ends with no dialog at all.
        var selectedItems = appsCleanup.SelectedItems
            .Where(x => x.CanRemove)
            .ToArray();

        if (selectedItems.Length == 0)
        {
            return;
        }

        if (appsCleanup.RequiresAdministratorForSelection && !appsCleanup.IsAdministrator)
        {
            var answer = System.Windows.MessageBox.Show(
                "Mindestens ein ausgewähltes Desktop-Programm ist systemweit installiert und benötigt Administratorrechte.\n\nMiWinMa jetzt als Administrator neu starten?",
                "MiWinMa – Administratorrechte",
                MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);

            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                if (appsCleanup.TryRestartElevated())
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                System.Windows.MessageBox.Show(
                    "Der Neustart mit Administratorrechten konnte nicht gestartet werden.",
                    "MiWinMa – Administratorrechte",
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            return;
        }

        var cautiousItems = selectedItems.Count(x => x.Risk == RiskLevel.Orange);
        // Windows app entries are counted separately because the dialog adds a note that they are
        // removed for the current user.
        var windowsStoreItems = selectedItems.Count(x => x.Kind == Software.InstalledAppKind.WindowsApp);

        // The preview is capped at ten lines of name and kind; 14 removable items give ten lines
        // plus one counting the other 4.
        var preview = string.Join(
            "\n",
            selectedItems
                .Take(10)
                .Select(x => $"• {x.Name} ({x.KindText})"));

        if (selectedItems.Length > 10)
        {
            preview += $"\n• ... und {selectedItems.Length - 10} weitere";
        }

        var cautiousSection = cautiousItems > 0
            ? $"\n\n{cautiousItems} orange markierte App(s) wurden bewusst ausgewählt."
            : string.Empty;

        var storeSection = windowsStoreItems > 0
            ? $"\n{windowsStoreItems} Windows-App(s)/Tool(s) werden für den aktuellen Benutzer entfernt."
            : string.Empty;

        // Optional sections are empty strings when their count is zero, so the preview runs
        // straight into the closing notice.
        var confirmation = System.Windows.MessageBox.Show(
            "Die ausgewählten Apps jetzt deinstallieren?\n\n" +
            appsCleanup.SelectionText + "\n\n" +
            preview +
            cautiousSection +
            storeSection + "\n\n" +
            "MiWinMa liest die installierten Apps unmittelbar vor dem Start erneut ein. Rot geschützte Einträge werden niemals deinstalliert. Vor der Änderung wird ein lokaler JSON-Snapshot geschrieben. Eine automatische Wiederinstallation ist nicht garantiert.",
            "MiWinMa – Apps deinstallieren",
            MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        var result = await appsCleanup.RemoveSelectedAsync();

        // A null result ends the handler with no summary dialog.
        if (result is null)
        {
            return;
        }

        var restartText = result.RequiresRestart
            ? "\n\nFür den vollständigen Abschluss ist ein Windows-Neustart erforderlich."
            : string.Empty;
        // Details are shown only when at least one removal failed and the text is not blank; with
        // FailedCount 0 they are left out even if details exist.
        var failureDetails = result.FailedCount > 0 && !string.IsNullOrWhiteSpace(result.Result.Details)
            ? "\n\nFehlerdetails:\n" + result.Result.Details
            : string.Empty;

        // The icon becomes Warning as soon as FailedCount is above zero, otherwise it is
        // Information.
        System.Windows.MessageBox.Show(
            "Deinstallation abgeschlossen.\n\n" +
            $"Erfolgreich: {result.RemovedCount}\n" +
            $"Fehlgeschlagen: {result.FailedCount}\n" +
            $"Übersprungen: {result.SkippedCount}" +
            restartText + failureDetails,
            "MiWinMa – Deinstallation fertig",
            MessageBoxButton.OK,
            result.FailedCount > 0
                ? System.Windows.MessageBoxImage.Warning
                : System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Removes the selected registry entries and shows a summary with the backup location.
    /// </summary>
    private async void CleanSelectedRegistry_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not CleanupViewModel viewModel)
        {
            return;
        }

        var registryCleanup = viewModel.RegistryCleanup;

        if (!registryCleanup.CanClean || registryCleanup.IsBusy)
        {
            return;
        }

        if (registryCleanup.RequiresAdministratorForSelection && !registryCleanup.IsAdministrator)
        {
            var answer = System.Windows.MessageBox.Show(
                "Mindestens ein ausgewählter Registry-Eintrag liegt im systemweiten HKLM-Bereich und benötigt Administratorrechte.\n\nMiWinMa jetzt als Administrator neu starten?",
                "MiWinMa – Administratorrechte",
                MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);

            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                if (registryCleanup.TryRestartElevated())
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                System.Windows.MessageBox.Show(
                    "Der Neustart mit Administratorrechten konnte nicht gestartet werden.",
                    "MiWinMa – Administratorrechte",
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            return;
        }

        var selectedItems = registryCleanup.Items
            .Where(x => x.IsSelected)
            .ToArray();

        // After the elevation check, an empty selection ends the click silently, before any dialog
        // is built.
        if (selectedItems.Length == 0)
        {
            return;
        }

        var cautiousItems = selectedItems.Count(x => x.Risk == RiskLevel.Orange);
        // The preview is capped at ten lines of name and category, with the same trailing "more"
        // line as the app handler.
        var preview = string.Join(
            "\n",
            selectedItems
                .Take(10)
                .Select(x => "• " + x.Name + " – " + x.Category));

        if (selectedItems.Length > 10)
        {
            preview += $"\n• ... und {selectedItems.Length - 10} weitere";
        }

        var cautiousSection = cautiousItems > 0
            ? $"\n\nAchtung: {cautiousItems} orange markierte(r) Deinstallationsrest(e) wurden bewusst ausgewählt. Dabei wird nur der verwaiste Registry-Listeneintrag entfernt."
            : string.Empty;

        var confirmation = System.Windows.MessageBox.Show(
            "Die ausgewählten Registry-Einträge jetzt entfernen?\n\n" +
            registryCleanup.SelectionText + "\n\n" +
            preview + cautiousSection + "\n\n" +
            "MiWinMa analysiert die Registry unmittelbar vor dem Löschen erneut. Nur weiterhin eindeutig erkannte Kandidaten werden bearbeitet. Vor der ersten Änderung wird ein vollständiger JSON-Snapshot der ausgewählten Registry-Daten geschrieben.",
            "MiWinMa – Registry bereinigen",
            MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        var result = await registryCleanup.CleanSelectedAsync();

        if (result is null)
        {
            return;
        }

        // The backup path and the details are each added only when non-blank. The summary icon
        // follows FailedCount, as in the app handler.
        var backupSection = string.IsNullOrWhiteSpace(result.BackupPath)
            ? string.Empty
            : "\n\nSicherung:\n" + result.BackupPath;

        var detailsSection = string.IsNullOrWhiteSpace(result.Result.Details)
            ? string.Empty
            : "\n\nDetails:\n" + result.Result.Details;

        System.Windows.MessageBox.Show(
            "Registry-Bereinigung abgeschlossen.\n\n" +
            $"Entfernt: {result.RemovedCount}\n" +
            $"Übersprungen: {result.SkippedCount}\n" +
            $"Fehler: {result.FailedCount}" +
            backupSection + detailsSection,
            "MiWinMa – Registry fertig",
            MessageBoxButton.OK,
            result.FailedCount > 0
                ? System.Windows.MessageBoxImage.Warning
                : System.Windows.MessageBoxImage.Information);
    }
}
