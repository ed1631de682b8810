/*
 * Source-generated patterns: PercentRegex finds a percentage of one to three digits, and
 * DismProgressOnlyRegex recognises lines that hold only a bracketed DISM progress bar.
 */
using System.Text.RegularExpressions;

namespace MiWinMa.Repair;

public sealed partial class WindowsRepairService
{
    [GeneratedRegex(@"(?<!\d)(\d{1,3}(?:[\.,]\d+)?)\s*%", RegexOptions.CultureInvariant)]
    private static partial Regex PercentRegex();

    [GeneratedRegex(@"^\s*\[[^\]]*\d{1,3}(?:[\.,]\d+)?\s*%[^\]]*\]\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DismProgressOnlyRegex();
}
