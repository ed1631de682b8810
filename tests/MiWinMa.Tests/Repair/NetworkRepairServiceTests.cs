/*
 * Checks three static helpers of NetworkRepairService on hand-built inputs, with no live adapters:
 * the refusal text that guards a DHCP renew, the virtual-adapter check built from a flags value
 * and a device instance path, and the splitting of registry address values.
 */
using MiWinMa.Repair;

namespace MiWinMa.Tests.Repair;

public sealed class NetworkRepairServiceTests
{
    [Fact]
    public void OnlyAFoundDhcpAdapterThatIsNoLoopbackMayRenew()
    {
        // A null refusal lets the renew go ahead. A static adapter's refusal must mention
        // "statisch".
        Assert.Null(NetworkRepairService.RenewRefusal(new NetworkAdapterInfo { Name = "Ethernet", IsDhcpEnabled = true }));
        Assert.Contains("statisch", NetworkRepairService.RenewRefusal(new NetworkAdapterInfo { Name = "Ethernet" }));
        Assert.NotNull(NetworkRepairService.RenewRefusal(new NetworkAdapterInfo { Name = "Loopback", IsDhcpEnabled = true, IsLoopback = true }));
        Assert.NotNull(NetworkRepairService.RenewRefusal(null));
    }

    [Fact]
    public void AnAdapterIsPhysicalOnlyWithNcfPhysicalAndHardwareEnumeration()
    {
        // The same flags value 0x84 counts as physical with a PCI path but virtual with a ROOT
        // path, so both inputs must agree. Null flags with an empty path are virtual.
        Assert.False(NetworkRepairService.IsVirtualAdapter(0x84, @"PCI\VEN_8086&DEV_15B8\3&11583659&0&FE"));
        Assert.True(NetworkRepairService.IsVirtualAdapter(0x29, @"ROOT\VMS_MP\0000"));
        Assert.True(NetworkRepairService.IsVirtualAdapter(0x84, @"ROOT\NET\0000"));
        Assert.True(NetworkRepairService.IsVirtualAdapter(null, string.Empty));
    }

    [Fact]
    public void RegistryAddressListsSplitOnCommasAndSpaces()
    {
        Assert.Equal(["192.0.2.53", "198.51.100.53"], NetworkRepairService.SplitRegistryList("192.0.2.53,198.51.100.53"));
        Assert.Equal(["192.0.2.53", "198.51.100.53"], NetworkRepairService.SplitRegistryList(" 192.0.2.53 198.51.100.53"));
        // An array value is accepted too, and its empty entries are dropped.
        Assert.Equal(["192.0.2.10"], NetworkRepairService.SplitRegistryList(new[] { "192.0.2.10", "" }));
        Assert.Empty(NetworkRepairService.SplitRegistryList(null));
    }
}
