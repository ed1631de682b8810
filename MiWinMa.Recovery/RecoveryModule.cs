/*
 * Describes the recovery module to the host through IMiWinMaModule with a fixed id, name and
 * German description.
 */
using MiWinMa.Core.Modules;

namespace MiWinMa.Recovery;

public sealed class RecoveryModule : IMiWinMaModule
{
    public string Id => "recovery";

    public string DisplayName => "Backup & Recovery";

    public string Description => "Sicherheitsbackups, Systemabbilder, Treiber-Recovery und kontrollierte Neustart-Bestätigung.";
}
