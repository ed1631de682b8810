using MiWinMa.Core.Modules;

namespace MiWinMa.Update;

/// <summary>
/// The "update" module covers Windows, other Microsoft software and Microsoft 365.
/// </summary>
public sealed class UpdateModule : IMiWinMaModule
{
    public string Id => "update";

    public string DisplayName => "Updates";

    public string Description => "Windows, weitere Microsoft-Software und Microsoft 365 auch auf Offline-Rechnern aktuell halten.";
}
