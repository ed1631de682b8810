using System.Text.Json;
using MiWinMa.Core.Processes;

namespace MiWinMa.Devices;

/// <summary>
/// The one PnP device listing behind the USB inventory and the unused-hardware cleanup: every
/// device Windows knows, present and stored, with its PnP properties, classified by kind and
/// cleanup safety; plus the walks through the parent links.
/// </summary>
internal static class PnpDevices
{
    // Windows' "no container" value for built-in devices; it must not join them into one group.
    private static readonly Guid NoContainer = new("00000000-0000-0000-ffff-ffffffffffff");

    private static readonly string[] MediaClasses = ["Printer", "PrintQueue", "Image", "Camera"];
    private static readonly string[] ReviewClasses = [.. MediaClasses, "Ports", "Modem", "Monitor", "SoftwareDevice"];
    private static readonly string[] ProtectedClasses =
        ["System", "Computer", "Processor", "HDC", "SCSIAdapter", "Display", "Firmware", "SoftwareComponent", "Extension", "SecurityDevices", "Biometric", "Battery"];

    // One object per device: Get-PnpDevice's name, status and presence, then each property by its
    // key name without the DEVPKEY_Device_ prefix. Dates become text before ConvertTo-Json.
    private const string Script = """
        $keys = 'Parent','ContainerId','LocationInfo','LocationPaths','HardwareIds','DeviceDesc','DriverProvider','DriverVersion','DriverDate','DriverInfPath','Service','Driver','UpperFilters','LowerFilters','ProblemCode','IsPresent','Manufacturer','EnumeratorName','Class','ClassGuid' | ForEach-Object { 'DEVPKEY_Device_' + $_ }
        $devices = @(Get-PnpDevice -ErrorAction SilentlyContinue)
        $props = @{}
        if ($devices.Count -gt 0) {
            $devices | Get-PnpDeviceProperty -KeyName $keys -ErrorAction SilentlyContinue | ForEach-Object {
                if (-not $props.ContainsKey($_.InstanceId)) { $props[$_.InstanceId] = @{} }
                $data = $_.Data
                if ($data -is [datetime]) { $data = $data.ToString('yyyy-MM-dd') }
                $props[$_.InstanceId][$_.KeyName -replace '^DEVPKEY_Device_', ''] = $data
            }
        }
        @($devices | ForEach-Object {
            $o = @{ InstanceId = $_.InstanceId; Name = $_.FriendlyName; Status = [string]$_.Status; Present = [bool]$_.Present }
            $p = $props[$_.InstanceId]
            if ($p) { foreach ($k in $p.Keys) { $o[$k] = $p[$k] } }
            [pscustomobject]$o
        }) | ConvertTo-Json -Depth 3 -Compress
        """;

    public static async Task<IReadOnlyList<UsbDeviceInfo>> ReadAllAsync(CancellationToken cancellationToken) =>
        (await ProcessRunner.RunPowerShellJsonAsync(Script, cancellationToken: cancellationToken)).Select(Parse).ToList();

    internal static UsbDeviceInfo Parse(JsonElement item)
    {
        string Text(string name) => item.TryGetProperty(name, out var v) && v.ValueKind is not JsonValueKind.Null ? v.ToString().Trim() : string.Empty;
        IReadOnlyList<string> List(string name) => !item.TryGetProperty(name, out var v) ? []
            : v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.ToString()).Where(x => x.Length > 0).ToList()
            : Text(name) is { Length: > 0 } single ? [single] : [];

        var instanceId = Text("InstanceId");
        var description = Text("DeviceDesc");
        var present = (item.TryGetProperty("IsPresent", out var p) || item.TryGetProperty("Present", out p)) && p.ValueKind == JsonValueKind.True;
        _ = uint.TryParse(Text("ProblemCode"), out var problem);
        // A stored device reports itself as not there (24) or phantom (45): its state, not a problem.
        if (!present && problem is 24 or 45) problem = 0;
        var container = Guid.TryParse(Text("ContainerId"), out var guid) && guid != NoContainer && guid != Guid.Empty ? guid.ToString("B") : string.Empty;
        var enumerator = Text("EnumeratorName") is { Length: > 0 } e ? e : instanceId.Split('\\')[0];
        var name = new[] { Text("Name"), description }.FirstOrDefault(x => x.Length > 0) ?? instanceId;

        var device = new UsbDeviceInfo(
            name, description, Text("Manufacturer"), Text("Class"), Text("ClassGuid"),
            instanceId, Text("Parent"), container, present, present && Text("Status") == "OK",
            problem != 0, problem, Text("LocationInfo"), List("LocationPaths"), List("HardwareIds"), enumerator,
            Text("Service"), Text("Driver"), Text("DriverProvider"), Text("DriverVersion"), Text("DriverDate"), Text("DriverInfPath"),
            List("UpperFilters"), List("LowerFilters"), UsbDeviceKind.Other, UsbCleanupSafety.Review, string.Empty);
        device = device with { Kind = ClassifyKind(device) };
        var (safety, reason) = ClassifySafety(device);
        return device with { CleanupSafety = safety, CleanupReason = reason };
    }

    internal static UsbDeviceKind ClassifyKind(UsbDeviceInfo d)
    {
        var usbClass = In(d.ClassName, "USB");
        // Class USB devices not enumerated by the USB bus are the controllers (PCI, ACPI, virtual).
        if (usbClass && !d.InstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) return UsbDeviceKind.HostController;
        if (usbClass && (d.InstanceId.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase) || In(d.Service, "usbhub", "USBHUB3")
            || d.Name.Contains("hub", StringComparison.OrdinalIgnoreCase))) return UsbDeviceKind.Hub;
        if (In(d.ClassName, "Bluetooth")) return UsbDeviceKind.Bluetooth;
        if (In(d.ClassName, "DiskDrive", "CDROM") || In(d.EnumeratorName, "USBSTOR") || In(d.Service, "USBSTOR", "UASPStor")) return UsbDeviceKind.MassStorage;
        if (In(d.ClassName, "HIDClass", "Keyboard", "Mouse")) return UsbDeviceKind.Hid;
        if (In(d.ClassName, "Net")) return UsbDeviceKind.Network;
        return In(d.ClassName, "MEDIA", "AudioEndpoint") ? UsbDeviceKind.Audio : UsbDeviceKind.Other;
    }

    /// <summary>
    /// Whether a function may go as a leftover; the first rule that matches decides.
    /// </summary>
    internal static (UsbCleanupSafety Safety, string Reason) ClassifySafety(UsbDeviceInfo d)
    {
        if (d.IsPresent)
            return (UsbCleanupSafety.Protected, "Die Funktion ist aktuell vorhanden.");
        if (d.Kind is UsbDeviceKind.HostController or UsbDeviceKind.Hub)
            return (UsbCleanupSafety.Protected, "USB-Hostcontroller und Hubs gehören zur USB-Infrastruktur.");
        if (d.Kind is UsbDeviceKind.Network or UsbDeviceKind.Bluetooth || In(d.ClassName, ProtectedClasses))
            return (UsbCleanupSafety.Protected, $"Geräteklasse {d.ClassName}: System-, Netzwerk- oder Kopplungskonfiguration bleibt geschützt.");
        if (d.UpperFilters.Count + d.LowerFilters.Count > 0)
            return (UsbCleanupSafety.Protected, "Upper-/Lower-Filtertreiber: diese Konfiguration bleibt geschützt.");
        if (In(d.EnumeratorName, "ROOT"))
            return (UsbCleanupSafety.Protected, "Von Software angelegtes Root-Gerät; es bleibt geschützt.");
        if (d.DriverProvider.Length > 0 && !d.DriverProvider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
            return (UsbCleanupSafety.Review, $"Herstellertreiber ({d.DriverProvider}): vor dem Entfernen prüfen.");
        if (In(d.ClassName, ReviewClasses))
            return (UsbCleanupSafety.Review, $"Geräteklasse {d.ClassName} trägt Einstellungen (Anschluss, Profil, Warteschlange): vor dem Entfernen prüfen.");
        return (UsbCleanupSafety.Safe, "Getrennter Altbestand mit Windows-Standardtreiber; das Treiberpaket bleibt im DriverStore.");
    }

    /// <summary>
    /// The rule that blocks a parent-hub rebuild: a present storage, network or Bluetooth device,
    /// a printer, scanner or camera, a filter driver or a driver that is not Microsoft's.
    /// </summary>
    internal static bool IsSensitivePresent(UsbDeviceInfo d) =>
        d.IsPresent && (d.Kind is UsbDeviceKind.MassStorage or UsbDeviceKind.Network or UsbDeviceKind.Bluetooth
            || In(d.ClassName, MediaClasses) || d.UpperFilters.Count + d.LowerFilters.Count > 0
            || d.DriverProvider.Length > 0 && !d.DriverProvider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));

    internal static IReadOnlyDictionary<string, UsbDeviceInfo> Index(IEnumerable<UsbDeviceInfo> devices) =>
        devices.DistinctBy(x => x.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.InstanceId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parent, grandparent … as far as the listing knows them; a cycle ends the walk.
    /// </summary>
    internal static IEnumerable<UsbDeviceInfo> Ancestors(UsbDeviceInfo device, IReadOnlyDictionary<string, UsbDeviceInfo> byId)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { device.InstanceId };
        for (var id = device.ParentInstanceId; byId.TryGetValue(id, out var parent) && seen.Add(id); id = parent.ParentInstanceId)
            yield return parent;
    }

    /// <summary>
    /// Every device below the given one, breadth first, without the device itself.
    /// </summary>
    internal static List<UsbDeviceInfo> Descendants(UsbDeviceInfo root, IReadOnlyList<UsbDeviceInfo> devices)
    {
        var children = devices.ToLookup(x => x.ParentInstanceId, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root.InstanceId };
        var result = new List<UsbDeviceInfo>();
        for (var i = -1; i < result.Count; i++)
            result.AddRange(children[i < 0 ? root.InstanceId : result[i].InstanceId].Where(x => seen.Add(x.InstanceId)));
        return result;
    }

    /// <summary>
    /// Instance ids ordered so that a child comes before its parent, for removal one by one.
    /// </summary>
    internal static IEnumerable<string> ChildrenFirst(IEnumerable<(string Id, string Parent)> members)
    {
        var parents = members.DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Id, x => x.Parent, StringComparer.OrdinalIgnoreCase);
        int Depth(string id)
        {
            var depth = 0;
            while (parents.TryGetValue(id, out var parent) && depth < parents.Count) (id, depth) = (parent, depth + 1);
            return depth;
        }
        return parents.Keys.OrderByDescending(Depth).ToList();
    }

    private static bool In(string value, params string[] set) => set.Contains(value, StringComparer.OrdinalIgnoreCase);
}
