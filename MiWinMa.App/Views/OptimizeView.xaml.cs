/*
 * Code-behind that starts the optimize analysis when the view is first loaded.
 */
using System.Windows;
using System.Windows.Controls;
using MiWinMa.App.ViewModels;

namespace MiWinMa.App.Views;

public partial class OptimizeView : System.Windows.Controls.UserControl
{
    public OptimizeView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loaded can fire again when the view re-enters the visual tree. HasLoaded and CanExecute keep
    /// the analysis from re-running, and any exception it throws is caught and ignored.
    /// </summary>
    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is OptimizeViewModel viewModel &&
            !viewModel.HasLoaded &&
            viewModel.AnalyzeAllCommand.CanExecute(null))
        {
            try
            {
                await viewModel.AnalyzeAllCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }
}
