using MiWinMa.Core.Processes;
using MiWinMa.Devices;
using static MiWinMa.Tests.Devices.UsbDeviceGroupingTests;

namespace MiWinMa.Tests.Devices;

public sealed class PnpDeviceServicesTests
{
    [Fact]
    public void ListingReadsStoredAndFaultyDevicesWithoutNullFields()
    {
        // The first device uses "Present" instead of "IsPresent". The second has no Name,
        // HardwareIds or DriverProvider. Parsing has to cope with both.
        var devices = ProcessRunner.ParseJsonItems("""
            [{"InstanceId":"USBSTOR\\DISK&VEN_SANDISK\\1","Name":"SanDisk Ultra","Status":"Unknown","Present":false,"Class":"DiskDrive",
              "ProblemCode":45,"ContainerId":"{00000000-0000-0000-FFFF-FFFFFFFFFFFF}","HardwareIds":["USBSTOR\\DiskSanDisk"],"DriverProvider":"Microsoft"},
             {"InstanceId":"USB\\VID_046D&PID_C52B\\2","Status":"Error","IsPresent":true,"Class":"USB","ProblemCode":28,"ContainerId":"{5a1e0c2b-43aa-4c2e-9a0b-1f2e3d4c5b6a}"}]
            """).Select(PnpDevices.Parse).ToList();

        var stick = devices[0];
        // For the stored stick, the given ContainerId and problem code 45 are expected to come out
        // as empty and 0, so it has no problem.
        Assert.Equal((string.Empty, 0u, false), (stick.ContainerId, stick.ProblemCode, stick.HasProblem));
        Assert.Equal((UsbDeviceKind.MassStorage, UsbCleanupSafety.Safe, "USBSTOR"), (stick.Kind, stick.CleanupSafety, stick.EnumeratorName));
        var receiver = devices[1];
        // Problem code 28 with status Error counts as a problem, and such a device is not started.
        Assert.Equal((true, 28u, false), (receiver.HasProblem, receiver.ProblemCode, receiver.IsStarted));
        // A missing Name falls back to the InstanceId.
        Assert.Equal(receiver.InstanceId, receiver.Name);
        // No property may stay null, even when its JSON field is missing.
        Assert.DoesNotContain(null, typeof(UsbDeviceInfo).GetProperties().Select(x => x.GetValue(receiver)));
    }

    /// <summary>
    /// The kind follows the enumerator and the class together. A PCI device of class USB is a host
    /// controller, a ROOT_HUB is a hub, and a plain USB composite device is Other.
    /// </summary>
    [Theory]
    [InlineData(@"PCI\VEN_8086&DEV_A36D\3", "USB 3.1 eXtensible-Hostcontroller", "USB", UsbDeviceKind.HostController)]
    [InlineData(@"USB\ROOT_HUB30\4", "USB-Root-Hub (USB 3.0)", "USB", UsbDeviceKind.Hub)]
    [InlineData(@"USB\VID_0781&PID_5581\1", "USB-Verbundgerät", "USB", UsbDeviceKind.Other)]
    [InlineData(@"USBSTOR\DISK&VEN_SANDISK\1", "SanDisk Ultra", "DiskDrive", UsbDeviceKind.MassStorage)]
    [InlineData(@"HID\VID_046D&PID_C52B&MI_00\7", "HID-Tastatur", "Keyboard", UsbDeviceKind.Hid)]
    [InlineData(@"USB\VID_8087&PID_0026\5", "Intel Wireless Bluetooth", "Bluetooth", UsbDeviceKind.Bluetooth)]
    public void KindFollowsClassAndEnumerator(string instanceId, string name, string className, UsbDeviceKind expected) =>
        Assert.Equal(expected, PnpDevices.ClassifyKind(Device(instanceId, name, className, string.Empty, present: true)));

    [Fact]
    public void OnlyAStoredFunctionOnAWindowsDriverIsSafe()
    {
        // The baseline is a stored HID function on a Microsoft driver. Each case below changes one
        // property of it.
        var stored = Device(@"HID\VID_046D\1", "HID-Tastatur", "Keyboard", string.Empty, present: false, UsbDeviceKind.Hid) with { DriverProvider = "Microsoft" };
        UsbCleanupSafety Safety(UsbDeviceInfo device) => PnpDevices.ClassifySafety(device).Safety;

        Assert.Equal(UsbCleanupSafety.Safe, Safety(stored));
        // A third-party driver provider only lowers the verdict to Review. An upper filter, a
        // present device or a hub makes it Protected.
        Assert.Equal(UsbCleanupSafety.Review, Safety(stored with { DriverProvider = "Logitech" }));
        Assert.Equal(UsbCleanupSafety.Protected, Safety(stored with { UpperFilters = ["kbfilter"] }));
        Assert.Equal(UsbCleanupSafety.Protected, Safety(stored with { IsPresent = true }));
        Assert.Equal(UsbCleanupSafety.Protected, Safety(stored with { Kind = UsbDeviceKind.Hub }));
    }

    [Fact]
    public void UsbTreeHoldsControllersAndWhatHangsBelowThem()
    {
        // The touchpad hangs below an ACPI parent, not below the USB controller, so it is the only
        // entry left out.
        var tree = UsbInventoryService.SelectUsbTree(
        [
            Device(@"PCI\VEN_8086\3", "xHCI", "USB", string.Empty, present: true, UsbDeviceKind.HostController, parent: @"PCI\ROOT"),
            Device(@"USB\ROOT_HUB30\4", "Root-Hub", "USB", string.Empty, present: true, UsbDeviceKind.Hub, parent: @"PCI\VEN_8086\3"),
            Device(@"HID\VID_046D\6", "Tastatur", "Keyboard", string.Empty, present: false, parent: @"USB\VID_046D\1"),
            Device(@"USB\VID_046D\1", "Empfänger", "USB", string.Empty, present: false),
            Device(@"HID\VID_06CB\8", "Touchpad", "HIDClass", string.Empty, present: true, parent: @"ACPI\PNP0C50\1"),
        ]);

        Assert.Equal(4, tree.Count);
        Assert.DoesNotContain(tree, x => x.Name == "Touchpad");
    }

    [Fact]
    public void RepairGatesRefuseWhatThePageWouldNotOffer()
    {
        List<UsbDeviceInfo> devices =
        [
            Device(@"PCI\VEN_8086\3", "xHCI", "USB", string.Empty, present: true, UsbDeviceKind.HostController),
            Device(@"USB\ROOT_HUB30\4", "Root-Hub", "USB", string.Empty, present: true, UsbDeviceKind.Hub, parent: @"PCI\VEN_8086\3"),
            Device(@"USB\VID_05E3\5", "Hub", "USB", "{hub}", present: true, UsbDeviceKind.Hub, parent: @"USB\ROOT_HUB30\4"),
            Device(@"HID\VID_046D\6", "Tastatur", "Keyboard", "{kbd}", present: true, UsbDeviceKind.Hid, parent: @"USB\VID_05E3\5"),
            Device(@"USB\VID_0D8C\7", "Headset", "MEDIA", "{audio}", present: true, UsbDeviceKind.Audio, parent: @"USB\VID_05E3\5"),
        ];
        // Groups are addressed as "container:{id}"; an id that no device has must be refused.
        UsbRepairPlan Plan(UsbRepairAction action, string groupId) => UsbRepairService.Plan(action, groupId, devices);

        // Restart is refused for a hub's container. RemoveDisconnected is refused for a device
        // that is still present.
        Assert.NotNull(Plan(UsbRepairAction.Restart, "container:{hub}").Refusal);
        Assert.NotNull(Plan(UsbRepairAction.Reenumerate, "container:{gone}").Refusal);
        Assert.NotNull(Plan(UsbRepairAction.RemoveDisconnected, "container:{audio}").Refusal);
        Assert.Null(Plan(UsbRepairAction.Restart, "container:{audio}").Refusal);
        var rebuild = Plan(UsbRepairAction.RebuildHub, "container:{audio}");
        // RebuildHub targets the hub the headset hangs on and rescans at that hub's parent, the
        // root hub.
        Assert.Equal((null, @"USB\VID_05E3\5", @"USB\ROOT_HUB30\4"), (rebuild.Refusal, rebuild.Target?.InstanceId, rebuild.ScanAt));
        // ResetController climbs from the headset up to the PCI host controller.
        Assert.Equal(@"PCI\VEN_8086\3", Plan(UsbRepairAction.ResetController, "container:{audio}").Target?.InstanceId);

        // Once a mass-storage device sits below the same controller, the controller reset is
        // refused.
        devices.Add(Device(@"USBSTOR\DISK\9", "Stick", "DiskDrive", "{stick}", present: true, UsbDeviceKind.MassStorage, parent: @"USB\VID_05E3\5"));
        Assert.NotNull(Plan(UsbRepairAction.ResetController, "container:{audio}").Refusal);
    }

    [Fact]
    public void PnpUtilAsksForARestartByExitCodeOrNotice()
    {
        // Exit code 3010 or a restart notice in the output means a restart is needed.
        Assert.True(PnpChangeRunner.NeedsRestart(new ProcessRunResult(3010, string.Empty, string.Empty)));
        Assert.True(PnpChangeRunner.NeedsRestart(new ProcessRunResult(0, "Ein Systemneustart ist erforderlich, um den Vorgang abzuschließen.", string.Empty)));
        Assert.False(PnpChangeRunner.NeedsRestart(new ProcessRunResult(0, "Device removed successfully.", string.Empty)));
        // Exit code 87 together with the usage text mentioning "reboot" must not count as a
        // restart request.
        Assert.False(PnpChangeRunner.NeedsRestart(new ProcessRunResult(87, "/reboot - reboot system if needed to complete the operation.", string.Empty)));
    }

    [Fact]
    public void UnusedHardwareKeepsStoredFunctionsGroupedByPhysicalDevice()
    {
        // The two stored webcam functions share one container and form a Safe group of 2. The
        // mouse container also has a present function, which makes it Protected with one stored
        // function. The tool without a container forms its own group with Review. The present
        // controller forms no group, which leaves 3.
        var groups = UnusedHardwareService.BuildGroups(
        [
            Device(@"USB\VID_046D&PID_0825\1", "Webcam C270", "USB", "{cam}", present: false),
            Device(@"USB\VID_046D&PID_0825&MI_02\2", "Webcam-Mikrofon", "MEDIA", "{cam}", present: false),
            Device(@"USB\VID_1532\1", "Maus", "HIDClass", "{mouse}", present: true),
            Device(@"HID\VID_1532\2", "Maus-Funktion", "HIDClass", "{mouse}", present: false),
            Device(@"USB\VID_0BDA\3", "Tool", "USBDevice", string.Empty, present: false, safety: UsbCleanupSafety.Review),
            Device(@"PCI\VEN_8086\4", "Controller", "USB", string.Empty, present: true),
        ]);

        Assert.Equal(3, groups.Count);
        var cam = groups.Single(x => x.ContainerId == "{cam}");
        Assert.Equal((UnusedHardwareSafety.Safe, 2), (cam.Safety, cam.FunctionCount));
        var mouse = groups.Single(x => x.ContainerId == "{mouse}");
        Assert.Equal((UnusedHardwareSafety.Protected, 1), (mouse.Safety, mouse.FunctionCount));
        Assert.Equal(UnusedHardwareSafety.Review, groups.Single(x => x.ContainerId.Length == 0).Safety);
    }
}
