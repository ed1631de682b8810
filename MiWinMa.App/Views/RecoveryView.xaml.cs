/*
 * Code-behind that refreshes the recovery data when the view is first loaded.
 */
using System.Windows;
using System.Windows.Controls;
using MiWinMa.App.ViewModels;

namespace MiWinMa.App.Views;

public partial class RecoveryView : System.Windows.Controls.UserControl
{
    public RecoveryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The refresh is skipped once HasLoaded is true or RefreshCommand cannot run, and any
    /// exception it throws is caught and ignored.
    /// </summary>
    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is RecoveryViewModel viewModel &&
            !viewModel.HasLoaded &&
            viewModel.RefreshCommand.CanExecute(null))
        {
            try
            {
                await viewModel.RefreshCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }
}
