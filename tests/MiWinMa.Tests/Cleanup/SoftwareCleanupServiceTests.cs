using MiWinMa.Cleanup;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Security;

namespace MiWinMa.Tests.Cleanup;

/// <summary>
/// The software-cache cleanup on a temporary tree that stands for its cache areas.
/// </summary>
public sealed class SoftwareCleanupServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so every test gets its own temp tree, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("miwinma-cleanup-").FullName;
    private readonly AppPaths _paths = new();
    private readonly SoftwareCleanupService _service;
    private string? _manifest;

    public SoftwareCleanupServiceTests()
    {
        // Each area holds a.tmp with 10 bytes and sub\b.tmp with 5 bytes, which is 2 files and 15
        // bytes.
        var green = Area("green", RiskLevel.Green);
        var orange = Area("orange", RiskLevel.Orange);
        // The area provider replaces the real cache areas, so only the temp tree is ever touched.
        _service = new SoftwareCleanupService(_paths, new FileLogger(_paths), () => [green, orange]);
    }

    [Fact]
    public async Task AnalysisCountsFilesAndBytesPerArea()
    {
        var analysis = await _service.AnalyzeAsync();

        Assert.True(analysis.Success);
        var green = Assert.Single(analysis.Targets, x => x.Id == "green");
        Assert.Equal((2, 15L), (green.EntryCount, green.EstimatedBytes));
        Assert.True(green.DefaultSelected);
        // An area that is not green is found but not preselected.
        Assert.False(Assert.Single(analysis.Targets, x => x.Id == "orange").DefaultSelected);
    }

    [Fact]
    public async Task CleaningDeletesTheFilesWritesTheManifestAndKeepsTheRoot()
    {
        var result = await _service.CleanAsync(["green"]);
        _manifest = result.ManifestPath;

        Assert.True(result.Result.IsSuccess);
        Assert.Equal((2, 15L, 0), (result.DeletedEntries, result.FreedBytes, result.SkippedEntries));
        // The area folder itself stays; only its contents are deleted.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "green")));
        // The manifest stores paths with doubled backslashes, so they are undoubled before the
        // path is compared.
        Assert.Contains(Path.Combine(_root, "green", "sub", "b.tmp"), File.ReadAllText(_manifest!).Replace(@"\\", @"\"));
        Assert.Equal(2, Directory.EnumerateFiles(Path.Combine(_root, "orange"), "*", SearchOption.AllDirectories).Count());
    }

    [Fact]
    public async Task QuickCleanLeavesOutWhatIsNotGreen()
    {
        Assert.Equal("green", Assert.Single((await _service.AnalyzeQuickAsync()).Targets).Id);

        var result = await _service.CleanQuickAsync();
        _manifest = result.ManifestPath;

        Assert.Equal(2, result.DeletedEntries);
        Assert.Equal(2, Directory.EnumerateFiles(Path.Combine(_root, "orange"), "*", SearchOption.AllDirectories).Count());
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
        // The manifest is written outside _root, so it has to be deleted on its own.
        if (_manifest is not null) File.Delete(_manifest);
    }

    private CleanupArea Area(string id, RiskLevel risk)
    {
        var folder = Path.Combine(_root, id);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllBytes(Path.Combine(folder, "a.tmp"), new byte[10]);
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.tmp"), new byte[5]);
        return new CleanupArea(id, id, "Temp", id, risk, false, [folder]);
    }
}
