/*
 * Makes the injected MainViewModel the data context for the window's XAML bindings.
 */
using System.Windows;
using MiWinMa.App.ViewModels;

namespace MiWinMa.App;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
