/*
 * Checks how InstalledAppsService turns a registered uninstall command into an executable and its
 * arguments, and how an uninstaller's exit code becomes a result. TrySplitRegisteredCommand splits
 * quoted or unquoted command lines. NormalizeMsiUninstallArguments rewrites an MsiExec /I switch
 * to /X. FromExitCode decides success, the restart flag and the message.
 */
using MiWinMa.Software;

namespace MiWinMa.Tests.Software;

public sealed class UninstallCommandTests
{
    /// <summary>
    /// The unquoted paths contain spaces, and one has a dot in a folder name. In each case the
    /// split must end after the .exe token, not at the first space or the first dot.
    /// </summary>
    [Theory]
    [InlineData("MsiExec.exe /I{11111111-2222-3333-4444-555555555555}", "MsiExec.exe", "/X{11111111-2222-3333-4444-555555555555}")]
    [InlineData("\"C:\\Program Files\\Tool\\uninst.exe\" /S /LANG=de", "C:\\Program Files\\Tool\\uninst.exe", "/S /LANG=de")]
    [InlineData("C:\\Program Files\\Tool\\unins000.exe /SILENT", "C:\\Program Files\\Tool\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\Contoso.Common\\bin\\uninstall.exe /quiet", "C:\\Program Files\\Contoso.Common\\bin\\uninstall.exe", "/quiet")]
    public void RegisteredCommandSplitsIntoProgramAndUninstallArguments(string command, string executable, string arguments)
    {
        Assert.True(InstalledAppsService.TrySplitRegisteredCommand(command, out var exe, out var args, out _));
        Assert.Equal(executable, exe);
        Assert.Equal(arguments, InstalledAppsService.NormalizeMsiUninstallArguments(args));
    }

    [Fact]
    public void QuotedCommandWithoutClosingQuoteIsRejected()
    {
        Assert.False(InstalledAppsService.TrySplitRegisteredCommand("\"C:\\Tool\\uninst.exe /S", out _, out _, out var error));
        Assert.Contains("Ungültiger Deinstallationsbefehl", error);
    }

    [Theory]
    [InlineData(0, true, false)]
    [InlineData(1605, true, false)]
    [InlineData(3010, true, true)]
    [InlineData(1641, true, true)]
    [InlineData(1603, false, false)]
    [InlineData(5, false, false)]
    public void ExitCodeDecidesSuccessAndRestart(int exitCode, bool success, bool restart)
    {
        // The CR LF pair in the error output becomes two spaces in the message, which starts with
        // the exit code.
        var result = InstalledAppsService.FromExitCode(exitCode, string.Empty, "Zugriff\r\nverweigert");
        Assert.Equal((success, restart), (result.Success, result.RequiresRestart));
        if (exitCode == 5)
        {
            Assert.Equal("Exitcode 5: Zugriff  verweigert", result.Message);
        }
    }
}
