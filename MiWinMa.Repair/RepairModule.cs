/*
 * Describes the repair module through a fixed id, plus German display name and description text.
 */
using MiWinMa.Core.Modules;

namespace MiWinMa.Repair;

public sealed class RepairModule : IMiWinMaModule
{
    public string Id => "repair";

    public string DisplayName => "Reparieren";

    public string Description => "Windows, Netzwerk, Drucker sowie ISO- und In-Place-Reparaturen koordinieren.";
}
