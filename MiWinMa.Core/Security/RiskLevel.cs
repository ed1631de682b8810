/*
 * Lists the risk grades an action can carry; steps default to Green.
 */
namespace MiWinMa.Core.Security;

public enum RiskLevel
{
    Green,
    Orange,
    Red,
    Protected
}
