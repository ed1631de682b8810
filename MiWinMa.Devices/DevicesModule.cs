/*
 * Supplies the fixed id, German display name and description that identify the devices module.
 */
using MiWinMa.Core.Modules;

namespace MiWinMa.Devices;

public sealed class DevicesModule : IMiWinMaModule
{
    public string Id => "devices";
    public string DisplayName => "Geräte";
    public string Description =>
        "USB/PnP, Bluetooth, Audio und weitere Geräte diagnostizieren und reparieren.";
}
