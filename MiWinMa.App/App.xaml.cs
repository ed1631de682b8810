/*
 * Starts a generic host when the WPF application starts and registers every service, module, view
 * model and the main window in its container as singletons. It then resolves the main window from
 * that container and shows it. On exit it logs, stops the host and disposes it, which releases the
 * singletons it created. The one host field is shared by startup and exit.
 */
using System.Windows;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Modules;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Security;
using MiWinMa.Core.System;
using MiWinMa.Core.Transactions;
using MiWinMa.App.ViewModels;
using MiWinMa.Devices;
using MiWinMa.Recovery;
using MiWinMa.Repair;
using MiWinMa.Software;
using MiWinMa.Update;
using MiWinMa.Cleanup;
using MiWinMa.Optimize;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MiWinMa.App;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds it, so OnExit uses null-conditional access and still runs if
    /// startup failed before the build.
    /// </summary>
    private IHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var builder = Host.CreateApplicationBuilder();
        ConfigureServices(builder.Services);

        _host = builder.Build();
        // Hosted services are started synchronously on the UI thread, so the window is only shown
        // once startup has finished.
        _host.StartAsync().GetAwaiter().GetResult();

        _host.Services.GetRequiredService<IAppLogger>().Info("MiWinMa v0.24 gestartet.", nameof(App));

        // Resolving the window creates MainViewModel and its constructor dependencies on first
        // use; a missing registration throws here, before anything is shown.
        var window = _host.Services.GetRequiredService<MainWindow>();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _host?.Services.GetService<IAppLogger>()?.Info("MiWinMa wird beendet.", nameof(App));
            // A two-second timeout is passed so that a slow hosted service does not hold up
            // application exit indefinitely.
            _host?.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        }
        finally
        {
            // Runs in finally so the container is disposed and base.OnExit is called even if
            // logging or stopping throws.
            _host?.Dispose();
            base.OnExit(e);
        }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Each AddSingleton creates one shared instance for the life of the host.
        services.AddSingleton<AppPaths>();
        services.AddSingleton<IAppLogger, FileLogger>();
        services.AddSingleton<IPrivilegeService, PrivilegeService>();
        services.AddSingleton<ISystemInfoService, SystemInfoService>();
        services.AddSingleton<ITransactionService, FileTransactionService>();
        services.AddSingleton<BootSafetyService>();
        services.AddSingleton<IRecoveryService, RecoveryService>();

        // Registrierte Module
        services.AddSingleton<IMiWinMaModule, UpdateModule>();
        services.AddSingleton<IMiWinMaModule, SoftwareModule>();
        services.AddSingleton<IMiWinMaModule, CleanupModule>();
        services.AddSingleton<IMiWinMaModule, OptimizeModule>();
        services.AddSingleton<IMiWinMaModule, DevicesModule>();
        services.AddSingleton<IMiWinMaModule, RepairModule>();
        services.AddSingleton<IMiWinMaModule, RecoveryModule>();

        // Services
        services.AddSingleton<IWindowsUpdateService, WindowsUpdateService>();
        services.AddSingleton<IMicrosoftSoftwareUpdateService, MicrosoftSoftwareUpdateService>();
        services.AddSingleton<IMicrosoft365UpdateService, Microsoft365UpdateService>();
        services.AddSingleton<ISoftwareCatalogService, SoftwareCatalogService>();
        services.AddSingleton<IInstalledAppsService, InstalledAppsService>();
        services.AddSingleton<ICleanupService, SoftwareCleanupService>();
        services.AddSingleton<IRegistryCleanupService, RegistryCleanupService>();
        services.AddSingleton<IOptimizationService, OptimizationService>();
        services.AddSingleton<IUsbInventoryService, UsbInventoryService>();
        services.AddSingleton<IUsbRepairService, UsbRepairService>();
        services.AddSingleton<IUnusedHardwareService, UnusedHardwareService>();
        services.AddSingleton<IRepairService, RepairServiceStub>();
        services.AddSingleton<INetworkRepairService, NetworkRepairService>();
        services.AddSingleton<IWindowsRepairService, WindowsRepairService>();
        services.AddSingleton<IWindowsUpdateRepairService, WindowsUpdateRepairService>();

        // ViewModels
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<UpdatesViewModel>();
        services.AddSingleton<ProgramsViewModel>();
        services.AddSingleton<SoftwareCleanupViewModel>();
        services.AddSingleton<AppsCleanupViewModel>();
        services.AddSingleton<RegistryCleanupViewModel>();
        services.AddSingleton<CleanupViewModel>();
        services.AddSingleton<OptimizeViewModel>();
        services.AddSingleton<UnusedHardwareViewModel>();
        services.AddSingleton<RepairViewModel>();
        services.AddSingleton<RecoveryViewModel>();

        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
