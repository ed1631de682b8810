/*
 * Identifies the programs module to the host through IMiWinMaModule: a fixed id plus a German
 * display name and description.
 */
using MiWinMa.Core.Modules;

namespace MiWinMa.Software;

public sealed class SoftwareModule : IMiWinMaModule
{
    public string Id => "software";

    public string DisplayName => "Programme";

    public string Description => "Installierte Programme mit WinGet prüfen und aktualisieren, neue Software installieren und Offlinepakete laden.";
}
