namespace MiWinMa.Devices;

/// <summary>
/// Lists the USB tree: host controllers, hubs and every device below them, present and stored.
/// </summary>
public interface IUsbInventoryService
{
    Task<UsbInventoryResult> ScanAsync(CancellationToken cancellationToken = default);
}
