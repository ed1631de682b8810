/*
 * Groups four cleanup section view models into one page: each is injected already built and
 * exposed unchanged for binding, and the page's fixed title and description go to the base class.
 */
namespace MiWinMa.App.ViewModels;

/// <summary>
/// The cleanup page: software caches, installed apps, registry and unused hardware, one section
/// each.
/// </summary>
public sealed class CleanupViewModel : SectionViewModel
{
    /// <summary>
    /// Holds no state of its own; each section runs its analysis and cleanup independently.
    /// </summary>
    public CleanupViewModel(
        SoftwareCleanupViewModel softwareCleanup,
        AppsCleanupViewModel appsCleanup,
        RegistryCleanupViewModel registryCleanup,
        UnusedHardwareViewModel hardwareCleanup)
        : base(
            "Bereinigen",
            "Software-Caches, installierte Apps, verwaiste Registry-Einträge und nicht mehr vorhandene Hardware. Jede Bereinigung analysiert vor der Änderung erneut.")
    {
        SoftwareCleanup = softwareCleanup;
        AppsCleanup = appsCleanup;
        RegistryCleanup = registryCleanup;
        HardwareCleanup = hardwareCleanup;
    }

    public SoftwareCleanupViewModel SoftwareCleanup { get; }
    public AppsCleanupViewModel AppsCleanup { get; }
    public RegistryCleanupViewModel RegistryCleanup { get; }
    public UnusedHardwareViewModel HardwareCleanup { get; }
}
