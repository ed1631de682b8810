/*
 * Holds a Windows rollback check result as one immutable record, with its raw output kept beside
 * the parsed fields.
 */
namespace MiWinMa.Repair;

/// <summary>
/// UninstallWindowDays and PreviousSupportEndDate may be null.
/// </summary>
public sealed record WindowsRollbackReport(
    bool Available,
    int? UninstallWindowDays,
    string CurrentVersion,
    string PreviousVersion,
    string PreviousBuild,
    bool WindowsOldPresent,
    WindowsSupportState PreviousSupportState,
    DateTime? PreviousSupportEndDate,
    string PreviousSupportText,
    string Summary,
    string RawOutput
);
