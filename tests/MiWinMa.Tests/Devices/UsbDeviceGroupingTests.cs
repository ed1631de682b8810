using MiWinMa.Devices;

namespace MiWinMa.Tests.Devices;

public sealed class UsbDeviceGroupingTests
{
    [Fact]
    public void FunctionsOfOneContainerFormOnePhysicalDevice()
    {
        var groups = UsbDeviceGrouping.Build(
        [
            Device(@"USB\VID_046D&PID_0825\1", "Webcam C270", "Camera", "{c1}", present: false),
            Device(@"USB\VID_046D&PID_0825&MI_02\2", "Audio Endpoint (Webcam C270)", "AudioEndpoint", "{c1}", present: false),
            Device(@"USB\VID_0781&PID_5581\3", "SanDisk Ultra", "DiskDrive", "{c2}", present: true, kind: UsbDeviceKind.MassStorage),
            Device(@"USB\ROOT_HUB30\4", "USB-Root-Hub", "USB", "", present: true, kind: UsbDeviceKind.Hub),
            Device(@"USB\ROOT_HUB30\5", "USB-Root-Hub", "USB", "", present: true, kind: UsbDeviceKind.Hub),
        ]);

        Assert.Equal(4, groups.Count);
        var webcam = Assert.Single(groups, x => x.ContainerId == "{c1}");
        Assert.Equal(2, webcam.FunctionCount);
        Assert.Equal("Webcam C270", webcam.Name);
        Assert.Equal(2, groups.Count(x => x.ContainerId.Length == 0));
        // Present groups sort before disconnected ones.
        Assert.False(groups[^1].IsPresent);
    }

    [Fact]
    public void GroupSafetyFollowsPresenceAndItsMembers()
    {
        var safe = Build(
            Device("USB\\A\\1", "Drucker", "Printer", "{p}", present: false),
            Device("USB\\A\\2", "Druckerscanner", "Image", "{p}", present: false));
        Assert.Equal(UsbCleanupSafety.Safe, safe.CleanupSafety);
        Assert.True(safe.CanSafeCleanup);

        var onePresent = Build(
            Device("USB\\B\\1", "Headset", "Media", "{h}", present: true),
            Device("USB\\B\\2", "Headset HID", "HIDClass", "{h}", present: false));
        Assert.Equal(UsbCleanupSafety.Protected, onePresent.CleanupSafety);
        Assert.False(onePresent.CanSafeCleanup);

        var mixed = Build(
            Device("USB\\C\\1", "Stick", "DiskDrive", "{s}", present: false),
            Device("USB\\C\\2", "Stick-Volume", "Volume", "{s}", present: false, safety: UsbCleanupSafety.Review));
        Assert.Equal(UsbCleanupSafety.Review, mixed.CleanupSafety);

        var protectedMember = Build(
            Device("USB\\D\\1", "Dongle", "Net", "{d}", present: false, kind: UsbDeviceKind.Network),
            Device("USB\\D\\2", "Dongle-Dienst", "System", "{d}", present: false, safety: UsbCleanupSafety.Protected));
        Assert.Equal(UsbCleanupSafety.Protected, protectedMember.CleanupSafety);
    }

    private static UsbPhysicalDeviceGroup Build(params UsbDeviceInfo[] devices) =>
        Assert.Single(UsbDeviceGrouping.Build(devices));

    internal static UsbDeviceInfo Device(
        string instanceId,
        string name,
        string className,
        string containerId,
        bool present,
        UsbDeviceKind kind = UsbDeviceKind.Other,
        UsbCleanupSafety safety = UsbCleanupSafety.Safe,
        string parent = "") =>
        new(name, name, "Hersteller", className, "{class}", instanceId, parent, containerId, present, present,
            false, 0, string.Empty, [], [], instanceId.Split('\\')[0], string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, [], [], kind, safety, string.Empty);
}
