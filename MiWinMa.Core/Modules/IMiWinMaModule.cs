/*
 * Declares the identity and descriptive text that a module exposes.
 */
namespace MiWinMa.Core.Modules;

public interface IMiWinMaModule
{
    string Id { get; }
    string DisplayName { get; }
    string Description { get; }
}
