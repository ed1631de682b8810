/*
 * Feeds captured WinGet console text to SoftwareCatalogService and checks how it becomes update
 * rows and results. ParseTables reads every table, each a header line followed by dashes, out of
 * one text. CompleteId restores an Id that was cut off with an ellipsis, using full Ids seen
 * elsewhere. MergeScan joins listed rows and upgrade rows into one entry per Id. MapExitCode turns
 * WinGet exit codes into OperationResult states with German messages.
 */
using MiWinMa.Core.Results;
using MiWinMa.Software;

namespace MiWinMa.Tests.Software;

public sealed class SoftwareCatalogServiceTests
{
    /// <summary>
    /// Long names and Ids are cut to the column width and end in …, as the two middle rows show.
    /// The ARP row has no Source value at all.
    /// </summary>
    private const string List = """
        Name                    Id                          Version     Source
        -----------------------------------------------------------------------
        7-Zip 24.09 (x64)       7zip.7zip                   24.09       winget
        Microsoft Windows Desk… Microsoft.DotNet.DesktopRu… 8.0.10      winget
        Contoso Suite           Contoso.Suite.Enterprise.2… 2.0         winget
        Contoso Tool            ARP\Machine\X64\Contoso     1.0
        """;

    /// <summary>
    /// There are two tables in one text, the second listing upgrades that need explicit targeting.
    /// The summary line and the sentence between the tables must not be read as rows.
    /// </summary>
    private const string Upgrade = """
        Name                                  Id                                Version Available Source
        ------------------------------------------------------------------------------------------------
        Microsoft Windows Desktop Runtime 8.0 Microsoft.DotNet.DesktopRuntime.8 8.0.10  8.0.11    winget
        1 upgrades available.

        The following packages have an upgrade available, but require explicit targeting for upgrade:
        Name    Id              Version Available Source
        ------------------------------------------------
        Discord Discord.Discord 1.0.9   1.0.10    winget
        """;

    [Fact]
    public void ScanJoinsListAndBothUpgradeTablesOneRowPerId()
    {
        // Rows with an empty Source, here the ARP entry, are dropped before merging.
        var listed = SoftwareCatalogService.ParseTables(List).Where(x => x.Source.Length > 0).ToList();
        var upgrades = SoftwareCatalogService.ParseTables(Upgrade);
        var known = listed.Concat(upgrades).ToList();

        // The expected order lists the upgrade rows in their table order, then the listed-only
        // 7zip row.
        var updates = SoftwareCatalogService.MergeScan(listed.Select(x => SoftwareCatalogService.CompleteId(x, known)), upgrades);

        // The cut runtime Id is completed from the upgrade table; the Contoso Id that nothing
        // completes and the unmatched ARP entry are left out.
        Assert.Equal(["Discord.Discord", "Microsoft.DotNet.DesktopRuntime.8", "7zip.7zip"], updates.Select(x => x.Id));
        // The runtime takes both its installed and its available version from its upgrade row.
        Assert.Equal(("8.0.10", "8.0.11", true), (updates[1].InstalledVersion, updates[1].AvailableVersion, updates[1].UpdateAvailable));
        Assert.True(updates[0].UpdateAvailable);
        Assert.False(updates[2].UpdateAvailable);
        Assert.Equal("winget", updates[2].Source);
    }

    [Fact]
    public void SearchTableReadsMatchAndSourceColumnsAfterProgressLines()
    {
        // Spinner characters with bare carriage returns come before the header. The German headers
        // Übereinstimmung and Quelle name the match and source columns, so the parser has to skip
        // that noise and still locate both columns.
        var rows = SoftwareCatalogService.ParseTables(
            "   -\r   \\\r\r\n" +
            "Name               Id                    Version   Übereinstimmung Quelle\r\n" +
            "-------------------------------------------------------------------------\r\n" +
            "Mozilla Firefox    Mozilla.Firefox       133.0     Tag: browser    winget\r\n" +
            "Firefox Nightly    Mozilla.Firefox.Nigh… 135.0a1                   winget\r\n");

        Assert.Equal(2, rows.Count);
        // The match text is read into Available.
        Assert.Equal(("Mozilla.Firefox", "133.0", "Tag: browser", "winget"), (rows[0].Id, rows[0].Version, rows[0].Available, rows[0].Source));
        Assert.EndsWith("…", rows[1].Id);
    }

    [Fact]
    public void ExitCodesMapToGermanResults()
    {
        // Codes at or above 0x80000000 do not fit in an int, so unchecked turns them into the
        // negative int with the same bits.
        static OperationResult Map(uint code) => SoftwareCatalogService.MapExitCode(unchecked((int)code), "Fertig.");

        Assert.Equal(OperationState.Success, Map(0).State);
        Assert.Equal(OperationState.RequiresRestart, Map(3010).State);
        Assert.Equal(OperationState.Skipped, Map(0x8A15002B).State);
        Assert.Equal(OperationState.Cancelled, Map(0x8A15010C).State);
        var notFound = Map(0x8A150014);
        Assert.Equal(OperationState.Failed, notFound.State);
        Assert.StartsWith("Kein passendes WinGet-Paket gefunden.", notFound.Message);
        // An unknown code gets a fallback message that contains its hex form.
        Assert.Contains("0x8A15FFFF", Map(0x8A15FFFF).Message);
    }
}
