/*
 * Builds Windows Update health reports from a fixed list of five services and varies one field at
 * a time, then checks the resulting state and summary. It also measures a temporary cache folder
 * on disk. The Report helper chains ProcessRunner.ParseJsonItems, ParseServices and BuildReport,
 * so each case tests parsing and grading together.
 */
using MiWinMa.Core.Processes;
using MiWinMa.Repair;

namespace MiWinMa.Tests.Repair;

public sealed class WindowsUpdateRepairServiceTests
{
    [Fact]
    public void HealthStateFollowsTheServicesAndAPendingReboot()
    {
        Assert.Equal(WindowsUpdateHealthState.Healthy, Report().State);
        // A pending reboot alone lowers Healthy to Attention, and so does a stopped CryptSvc. A
        // disabled wuauserv or a missing service goes further, to Broken.
        Assert.Equal(WindowsUpdateHealthState.Attention, Report(rebootPending: true).State);

        var cryptStopped = Report(cryptState: "Stopped");
        Assert.Equal(WindowsUpdateHealthState.Attention, cryptStopped.State);
        Assert.Contains("Kryptografiedienste", cryptStopped.Summary);

        var disabled = Report(wuauservStart: "Disabled");
        Assert.Equal(WindowsUpdateHealthState.Broken, disabled.State);
        // Index 0 relies on wuauserv being the first entry in Services.
        Assert.True(disabled.Services[0].IsDisabled);

        // A service Windows does not list counts as missing.
        var missing = Report(lastService: "Other");
        Assert.Equal(WindowsUpdateHealthState.Broken, missing.State);
        Assert.False(missing.Services.Single(x => x.Name == "usosvc").Exists);
    }

    [Fact]
    public void CacheSizeCountsHiddenFilesInSubfolders()
    {
        // The folder holds a 10-byte file at the top and a hidden 5-byte file one level down. The
        // total of 15 therefore shows both that subfolders are searched and that hidden files are
        // counted. A path that does not exist yields 0 instead of an exception.
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            File.WriteAllBytes(Path.Combine(folder.FullName, "a.cab"), new byte[10]);
            var hidden = Path.Combine(folder.CreateSubdirectory("Download").FullName, ".b.bin");
            File.WriteAllBytes(hidden, new byte[5]);
            File.SetAttributes(hidden, FileAttributes.Hidden);
            Assert.Equal(15, WindowsUpdateRepairService.DirectorySize(folder.FullName));
            Assert.Equal(0, WindowsUpdateRepairService.DirectorySize(Path.Combine(folder.FullName, "fehlt")));
        }
        finally
        {
            // Deleting recursively in finally removes the folder even when an assertion fails.
            folder.Delete(true);
        }
    }

    /// <summary>
    /// The defaults describe a healthy set, and each parameter spoils one aspect. Renaming the last
    /// service to "Other" leaves usosvc unlisted. The three numeric arguments to BuildReport stay 0
    /// in every report here.
    /// </summary>
    private static WindowsUpdateHealthReport Report(
        bool rebootPending = false,
        string wuauservStart = "Manual",
        string cryptState = "Running",
        string lastService = "UsoSvc") =>
        WindowsUpdateRepairService.BuildReport(
            WindowsUpdateRepairService.ParseServices(ProcessRunner.ParseJsonItems($$"""
                [{"Name":"wuauserv","DisplayName":"Windows Update","State":"Stopped","StartMode":"{{wuauservStart}}"},
                 {"Name":"BITS","DisplayName":"Intelligenter Hintergrundübertragungsdienst","State":"Running","StartMode":"Manual"},
                 {"Name":"CryptSvc","DisplayName":"Kryptografiedienste","State":"{{cryptState}}","StartMode":"Auto"},
                 {"Name":"msiserver","DisplayName":"Windows Installer","State":"Stopped","StartMode":"Manual"},
                 {"Name":"{{lastService}}","DisplayName":"Update Orchestrator Service","State":"Running","StartMode":"Auto"}]
                """)),
            0, 0, 0, rebootPending);
}
