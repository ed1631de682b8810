/*
 * Tests offline updating against a fresh temporary folder that Dispose deletes with all its
 * contents. OfflineCatalog.ListPackages picks package files by extension, and Match pairs them
 * with missing updates by KB number. Microsoft365UpdateService.InspectPackage picks the newest
 * complete Office data version. OfflinePackageInstaller maps installer exit codes to outcomes and
 * folds several patch results into one code.
 */
using MiWinMa.Update;

namespace MiWinMa.Tests.Update;

public sealed class OfflineUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("miwinma-update-").FullName;

    [Fact]
    public void LocalPackagesAreMatchedToMissingUpdatesByTheirKbNumber()
    {
        // The names mix real matches with near misses: a KB number with an extra digit, the scan
        // catalog, a text file and an .msp. Only three of these count as packages, and only two of
        // them match.
        Touch("windows11.0-kb5034441-x64_1a2b.msu", "KB5034441.cab", "windows11.0-kb50344410-x64.msu",
            "wsusscn2.cab", "kb5034441-notes.txt", "office-kb5034441.msp");

        var packages = OfflineCatalog.ListPackages(_folder, WindowsUpdateService.PackageExtensions);
        var items = OfflineCatalog.Match(
            [new OfflineUpdateItem("Kumulatives Update", ["5034441"], "Critical", 0, []),
             new OfflineUpdateItem("Sicherheitsupdate", ["5035000"], "Important", 0, [])],
            packages).ToList();

        Assert.Equal(3, packages.Count);
        // The matched paths are compared by file name in the order shown, with the cab before the
        // msu.
        Assert.Equal(["KB5034441.cab", "windows11.0-kb5034441-x64_1a2b.msu"], items[0].LocalPackagePaths.Select(Path.GetFileName));
        Assert.False(items[1].HasLocalPackage);
    }

    [Fact]
    public void AnOfflinePackageIsReadyWithTheHighestCompleteVersion()
    {
        // An empty folder has no version to install, so it is not ready.
        Assert.False(Microsoft365UpdateService.InspectPackage(_folder).IsReady);

        Touch("Microsoft365/Office/Data/16.0.17328.20184/stream.x64.x-none.dat", "Microsoft365/Office/Data/v64_16.0.17328.20184.cab",
            // A newer version whose download did not finish: its version cab is missing.
            "Microsoft365/Office/Data/16.0.17425.20000/stream.x64.x-none.dat",
            // A newer version with its cab but only a language stream, no neutral one.
            "Microsoft365/Office/Data/16.0.17500.20000/stream.x64.de-de.dat", "Microsoft365/Office/Data/v64_16.0.17500.20000.cab");

        var package = Microsoft365UpdateService.InspectPackage(_folder);
        Assert.True(package.IsReady);
        Assert.Equal("16.0.17328.20184", package.TargetVersion);
        // RootPath is the Microsoft365 subfolder, not the folder passed in.
        Assert.Equal(Path.Combine(_folder, "Microsoft365"), package.RootPath);
    }

    [Fact]
    public void InstallerExitCodesDecideTheOutcome()
    {
        Assert.Equal(InstallOutcome.Success, OfflinePackageInstaller.Classify(0));
        Assert.Equal(InstallOutcome.Restart, OfflinePackageInstaller.Classify(3010));
        Assert.Equal(InstallOutcome.Restart, OfflinePackageInstaller.Classify(1641));
        Assert.Equal(InstallOutcome.NeedsUser, OfflinePackageInstaller.Classify(1639));
        Assert.Equal(InstallOutcome.NeedsUser, OfflinePackageInstaller.Classify(87));
        Assert.Equal(InstallOutcome.Failed, OfflinePackageInstaller.Classify(1603));
        // A cab's patches count once: a failed patch outweighs a restart, a restart a success.
        Assert.Equal(1603, OfflinePackageInstaller.PackageExitCode([0, 1603, 3010]));
        Assert.Equal(3010, OfflinePackageInstaller.PackageExitCode([0, 3010, 0]));
    }

    /// <summary>
    /// Creates each relative path under the test folder, along with any missing parent directories,
    /// and writes one character so the file exists.
    /// </summary>
    private void Touch(params string[] names)
    {
        foreach (var name in names)
        {
            var path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
        }
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
