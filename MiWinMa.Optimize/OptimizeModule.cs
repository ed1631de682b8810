/*
 * Describes the optimize module for the module interface: a fixed id, a German display name and a
 * German description.
 */
using MiWinMa.Core.Modules;

namespace MiWinMa.Optimize;

public sealed class OptimizeModule : IMiWinMaModule
{
    public string Id => "optimize";

    public string DisplayName => "Optimieren";

    public string Description => "Autostarts, optionale Windows-Komponenten und Energieprofile reversibel optimieren.";
}
