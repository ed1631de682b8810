using System.Diagnostics;
using MiWinMa.Core.Logging;

namespace MiWinMa.Devices;

/// <summary>
/// Reads the USB tree from the PnP listing: the host controllers and every device whose parent
/// chain reaches one or the USB bus, present and stored. Changes nothing.
/// </summary>
public sealed class UsbInventoryService(IAppLogger logger) : IUsbInventoryService
{
    public async Task<UsbInventoryResult> ScanAsync(CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            return new UsbInventoryResult(SelectUsbTree(await PnpDevices.ReadAllAsync(cancellationToken)), watch.Elapsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.Error("USB/PnP-Analyse fehlgeschlagen.", ex, "Devices");
            return new UsbInventoryResult([], watch.Elapsed, ex.Message);
        }
    }

    /// <summary>
    /// A stored device whose parent is gone still counts when the USB bus enumerated it.
    /// </summary>
    internal static IReadOnlyList<UsbDeviceInfo> SelectUsbTree(IReadOnlyList<UsbDeviceInfo> devices)
    {
        var byId = PnpDevices.Index(devices);
        static bool IsUsbNode(UsbDeviceInfo x) =>
            x.Kind == UsbDeviceKind.HostController
            || x.EnumeratorName.Equals("USB", StringComparison.OrdinalIgnoreCase)
            || x.EnumeratorName.Equals("USBSTOR", StringComparison.OrdinalIgnoreCase);
        return devices.Where(x => IsUsbNode(x) || PnpDevices.Ancestors(x, byId).Any(IsUsbNode)).ToList();
    }
}
