/*
 * Holds the main window's state. The constructor receives the shared services and one view model
 * per page, builds the ordered navigation list that pairs each title with its page, and starts on
 * the dashboard with the first entry selected. NavigateCommand handles every later navigation: it
 * sets the selection flags so only the chosen entry is selected, swaps CurrentPage and logs the
 * move. CurrentPage raises a change notification through SetProperty, so the bound view can show
 * the new page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Transactions;

namespace MiWinMa.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private object _currentPage;

    public MainViewModel(
        AppPaths paths,
        IAppLogger logger,
        ITransactionService transactions,
        DashboardViewModel dashboard,
        UpdatesViewModel updates,
        ProgramsViewModel programs,
        CleanupViewModel cleanup,
        OptimizeViewModel optimize,
        RepairViewModel repair,
        RecoveryViewModel recovery)
    {
        Paths = paths;
        Logger = logger;
        Transactions = transactions;

        Dashboard = dashboard;
        Updates = updates;
        Programs = programs;
        Cleanup = cleanup;
        Optimize = optimize;
        Repair = repair;
        Recovery = recovery;

        // The list order is the display order, and entry 0 must stay the dashboard because the
        // start state below assumes it.
        Navigation = new ObservableCollection<NavigationItemViewModel>
        {
            new("Start", Dashboard),
            new("Updates", Updates),
            new("Programme", Programs),
            new("Bereinigen", Cleanup),
            new("Optimieren", Optimize),
            new("Reparieren", Repair),
            new("Backup & Recovery", Recovery)
        };

        // This assigns the field directly rather than the property, so no change event fires
        // during construction, and the first entry's selection flag is set by hand to match.
        _currentPage = Dashboard;
        Navigation[0].IsSelected = true;
        NavigateCommand = new RelayCommand<NavigationItemViewModel>(Navigate);
    }

    public AppPaths Paths { get; }
    public IAppLogger Logger { get; }
    public ITransactionService Transactions { get; }

    public DashboardViewModel Dashboard { get; }
    public UpdatesViewModel Updates { get; }
    public ProgramsViewModel Programs { get; }
    public CleanupViewModel Cleanup { get; }
    public OptimizeViewModel Optimize { get; }
    public RepairViewModel Repair { get; }
    public RecoveryViewModel Recovery { get; }
    public ObservableCollection<NavigationItemViewModel> Navigation { get; }

    public object CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public IRelayCommand<NavigationItemViewModel> NavigateCommand { get; }

    /// <summary>
    /// A null parameter is ignored and leaves the page and selection unchanged. Selection is
    /// compared by reference, so an item that is not in Navigation deselects every entry but still
    /// becomes the current page.
    /// </summary>
    private void Navigate(NavigationItemViewModel item)
    {
        if (item is null) return;

        foreach (var navigationItem in Navigation)
        {
            navigationItem.IsSelected = ReferenceEquals(navigationItem, item);
        }

        CurrentPage = item.Page;
        Logger.Info($"Navigation: {item.Title}", "UI");
    }
}
