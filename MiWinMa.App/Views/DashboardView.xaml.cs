/*
 * Code-behind for the dashboard's quick clean. It checks that the view model can clean and is
 * idle, asks for confirmation, awaits CleanQuickAsync and shows the counts and a formatted byte
 * total.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MiWinMa.App.ViewModels;

namespace MiWinMa.App.Views;

public partial class DashboardView : System.Windows.Controls.UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private async void QuickClean_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not DashboardViewModel viewModel)
        {
            return;
        }

        if (!viewModel.QuickCanClean || viewModel.QuickIsBusy)
        {
            return;
        }

        var confirmation = System.Windows.MessageBox.Show(
            "Die sichere Quick-Bereinigung jetzt ausführen?\n\n" +
            "Gefunden: " + viewModel.QuickSummaryText + "\n\n" +
            "Quick Cleanup berücksichtigt nur grüne Temp-/Cache-Bereiche. Papierkorb, Registry, Deinstallationsreste, Hardware sowie orange/rote Einträge werden nicht verändert. Die Ziele werden unmittelbar vor dem Löschen noch einmal analysiert.",
            "MiWinMa – Quick-Bereinigung",
            MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No);

        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        var result = await viewModel.CleanQuickAsync();

        if (result is null)
        {
            return;
        }

        // Counts use N0 for thousands grouping; the icon follows result.Result.IsSuccess, not the
        // skip count.
        System.Windows.MessageBox.Show(
            "Quick-Bereinigung abgeschlossen.\n\n" +
            $"Entfernt: {result.DeletedEntries:N0} Datei(en)\n" +
            $"Übersprungen: {result.SkippedEntries:N0}\n" +
            $"Freigegeben: {FormatBytes(result.FreedBytes)}",
            "MiWinMa – Quick-Bereinigung",
            MessageBoxButton.OK,
            result.Result.IsSuccess
                ? System.Windows.MessageBoxImage.Information
                : System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or TB is reached. For example, 1536 gives "1.5
    /// KB" and negatives clamp to "0 B". Plain bytes show no decimals. 1,048,575 stays in KB but
    /// rounds to "1024 KB", and 5 PB prints as "5120 TB". The decimal separator follows the current
    /// culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];

        double value = Math.Max(0, bytes);
        var index = 0;

        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0
            ? $"{value:0} {units[index]}"
            : $"{value:0.##} {units[index]}";
    }
}
