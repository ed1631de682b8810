/*
 * Builds a snapshot of the Windows edition, version, build, architecture, machine name and
 * installed physical memory, mostly from the CurrentVersion registry key, with fallbacks when the
 * key or its values are missing.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MiWinMa.Core.System;

public interface ISystemInfoService
{
    SystemSnapshot Read();
}

public sealed class SystemInfoService : ISystemInfoService
{
    public SystemSnapshot Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var product = key?.GetValue("ProductName")?.ToString() ?? "Windows";
        // Older Windows releases set only ReleaseId, hence this fallback chain that ends in a
        // dash.
        var displayVersion = key?.GetValue("DisplayVersion")?.ToString()
            ?? key?.GetValue("ReleaseId")?.ToString()
            ?? "-";
        var build = key?.GetValue("CurrentBuildNumber")?.ToString() ?? Environment.OSVersion.Version.Build.ToString();
        var ubr = key?.GetValue("UBR")?.ToString();
        // UBR is the update revision: build 22631 with UBR 3296 gives 22631.3296, and without a
        // UBR the bare build is kept.
        var fullBuild = string.IsNullOrWhiteSpace(ubr) ? build : build + "." + ubr;
        return new SystemSnapshot(product, displayVersion, fullBuild, RuntimeInformation.OSArchitecture.ToString(), Environment.MachineName, ReadInstalledMemory());
    }

    private static ulong ReadInstalledMemory()
    {
        var status = new MemoryStatusEx();
        // A failed call reports 0 bytes instead of throwing.
        return GlobalMemoryStatusEx(status) ? status.TotalPhys : 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private sealed class MemoryStatusEx
    {
        /// <summary>
        /// The API requires Length to hold the structure size before the call, so it is set in the
        /// initializer.
        /// </summary>
        public uint Length = (uint)Marshal.SizeOf<MemoryStatusEx>();
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);
}

public sealed record SystemSnapshot(string ProductName, string DisplayVersion, string Build, string Architecture, string MachineName, ulong InstalledMemoryBytes);
