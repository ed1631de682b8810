/*
 * Checks whether the current Windows user is in the Administrators role, and relaunches the
 * running executable through the shell's runas verb to request elevation.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace MiWinMa.Core.Security;

public interface IPrivilegeService
{
    bool IsAdministrator { get; }
    bool RestartElevated(string? arguments = null);
}

public sealed class PrivilegeService : IPrivilegeService
{
    public bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Returns true as soon as the launch succeeds; returns false when the executable path is
    /// unknown or the start throws, as when the elevation prompt is declined.
    /// </summary>
    public bool RestartElevated(string? arguments = null)
    {
        try
        {
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable)) return false;
            Process.Start(new ProcessStartInfo { FileName = executable, Arguments = arguments ?? string.Empty, UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
