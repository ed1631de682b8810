/*
 * Groups USB device functions into physical devices, keyed by container ID or, when that is blank,
 * by instance ID. Groups are ordered with those whose HasProblem is set first, then present ones,
 * then by name. For each group, CreateGroup picks a primary member, which is a root of the group's
 * parent tree, and a display member whose name and manufacturer label the group. It also derives a
 * cleanup safety verdict with a German reason text. The scoring, penalty and name helpers are pure
 * and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiWinMa.Devices;

public static class UsbDeviceGrouping
{
    public static IReadOnlyList<UsbPhysicalDeviceGroup> Build(IReadOnlyList<UsbDeviceInfo> devices) =>
        devices
            .GroupBy(GetGroupId, StringComparer.OrdinalIgnoreCase)
            .Select(CreateGroup)
            .OrderByDescending(x => x.HasProblem)
            .ThenByDescending(x => x.IsPresent)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The prefixes keep container keys and instance keys apart, so an instance ID that equals some
    /// container ID cannot merge two groups. Build compares keys ignoring case.
    /// </summary>
    public static string GetGroupId(UsbDeviceInfo device) =>
        string.IsNullOrWhiteSpace(device.ContainerId)
            ? "instance:" + device.InstanceId
            : "container:" + device.ContainerId;

    private static UsbPhysicalDeviceGroup CreateGroup(IGrouping<string, UsbDeviceInfo> grouping)
    {
        // The list is materialized once because the selectors below each enumerate the members
        // again.
        var members = grouping.ToList();
        var primary = SelectPrimaryDevice(members);
        var display = SelectDisplayDevice(members);
        var (safety, reason) = ClassifyGroup(members);
        // For instance-keyed groups every member has a blank ContainerId, so this yields the empty
        // string.
        var containerId = members.Select(x => x.ContainerId).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

        return new UsbPhysicalDeviceGroup(
            grouping.Key,
            containerId,
            display.Name,
            SelectManufacturer(members, display),
            primary,
            members.OrderByDescending(x => x.IsPresent).ThenBy(x => x.Kind).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
            safety,
            reason);
    }

    /// <summary>
    /// A member whose parent is not in the group is a root of the group's tree, and roots rank
    /// first. Direct USB or USBSTOR nodes come next, then present members, then the lowest
    /// PrimaryPenalty. First cannot throw, because GroupBy never yields an empty group.
    /// </summary>
    private static UsbDeviceInfo SelectPrimaryDevice(IReadOnlyList<UsbDeviceInfo> members)
    {
        var ids = members.Select(x => x.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return members
            .OrderByDescending(x => !ids.Contains(x.ParentInstanceId))
            .ThenByDescending(IsDirectPhysicalUsbNode)
            .ThenByDescending(x => x.IsPresent)
            .ThenBy(x => PrimaryPenalty(x))
            .First();
    }

    /// <summary>
    /// Worked example: a present Printer with a useful manufacturer and a non-generic name scores
    /// 5+20+45+12=82. A present generic hub from a "Standard" manufacturer scores 5-20=-15.
    /// </summary>
    private static UsbDeviceInfo SelectDisplayDevice(IReadOnlyList<UsbDeviceInfo> members) =>
        members.OrderByDescending(DisplayScore).ThenByDescending(x => x.IsPresent).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).First();

    private static string SelectManufacturer(IReadOnlyList<UsbDeviceInfo> members, UsbDeviceInfo display)
    {
        // The display member's manufacturer wins when useful; otherwise the first useful one among
        // the members, then the display value even if generic, then empty.
        if (IsUsefulManufacturer(display.Manufacturer)) return display.Manufacturer;
        return members.Select(x => x.Manufacturer).FirstOrDefault(IsUsefulManufacturer) ?? display.Manufacturer ?? string.Empty;
    }

    private static int DisplayScore(UsbDeviceInfo device)
    {
        var score = 0;
        var name = device.Name ?? string.Empty;
        if (device.IsPresent) score += 5;
        if (IsUsefulManufacturer(device.Manufacturer)) score += 20;
        if (!IsGenericName(name)) score += 45;
        if (device.ClassName.Equals("PrintQueue", StringComparison.OrdinalIgnoreCase) || device.ClassName.Equals("Printer", StringComparison.OrdinalIgnoreCase) || device.ClassName.Equals("Image", StringComparison.OrdinalIgnoreCase) || device.ClassName.Equals("WPD", StringComparison.OrdinalIgnoreCase)) score += 12;
        if (device.Kind is UsbDeviceKind.HostController or UsbDeviceKind.Hub or UsbDeviceKind.Hid) score -= 20;
        return score;
    }

    private static bool IsDirectPhysicalUsbNode(UsbDeviceInfo device) =>
        device.InstanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)
        || device.InstanceId.StartsWith("USBSTOR\\", StringComparison.OrdinalIgnoreCase)
        || device.EnumeratorName.Equals("USB", StringComparison.OrdinalIgnoreCase)
        || device.EnumeratorName.Equals("USBSTOR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower is preferred. Host controllers are matched by Kind before any class name, and software
    /// devices rank just ahead of them.
    /// </summary>
    private static int PrimaryPenalty(UsbDeviceInfo device)
    {
        if (device.Kind == UsbDeviceKind.HostController) return 100;
        if (device.ClassName.Equals("PrintQueue", StringComparison.OrdinalIgnoreCase)) return 80;
        if (device.ClassName.Equals("Printer", StringComparison.OrdinalIgnoreCase)) return 70;
        if (device.ClassName.Equals("Image", StringComparison.OrdinalIgnoreCase)) return 60;
        if (device.ClassName.Equals("SoftwareDevice", StringComparison.OrdinalIgnoreCase)) return 90;
        return 0;
    }

    private static (UsbCleanupSafety Safety, string Reason) ClassifyGroup(IReadOnlyList<UsbDeviceInfo> members)
    {
        // The order of checks matters. Any present member locks the whole group even if every
        // member is individually Safe.
        if (members.Any(x => x.IsPresent))
            return (UsbCleanupSafety.Protected, "Mindestens eine Funktion dieses physischen Geräts ist aktuell vorhanden. Altgeräte-Löschung ist gesperrt.");

        if (members.Any(x => x.CleanupSafety == UsbCleanupSafety.Protected))
            return (UsbCleanupSafety.Protected, "Die Gerätegruppe enthält mindestens eine geschützte PnP-Funktion. Sie wird nur über eine passende Reparaturroutine behandelt.");

        // Safe needs every member Safe, so a mix of Safe and Review members falls through to
        // Review.
        if (members.All(x => x.CleanupSafety == UsbCleanupSafety.Safe))
            return (UsbCleanupSafety.Safe, $"Alle {members.Count} PnP-Funktionen gehören zu demselben getrennten Gerät und sind als sicherer Altbestand klassifiziert.");

        return (UsbCleanupSafety.Review, "Die Gerätegruppe ist getrennt, enthält aber mindestens eine Funktion, die vor einer Entfernung geprüft werden muss.");
    }

    private static bool IsUsefulManufacturer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return !value.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("Standard", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("(Standardmäßige USB-Hostcontroller)", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a case-insensitive substring match, so a name such as "HID-compliant mouse" also
    /// counts as generic.
    /// </summary>
    private static bool IsGenericName(string name) =>
        new[] { "usb-verbundgerät", "usb composite device", "generischer usb-hub", "generic usb hub", "usb-druckerunterstützung", "usb printing support", "winusb", "hid-konform", "hid-compliant", "usb-massenspeichergerät", "usb mass storage device", "unknown usb device", "unbekanntes usb-gerät", "bluetooth device", "audio endpoint" }
            .Any(x => name.Contains(x, StringComparison.OrdinalIgnoreCase));
}
