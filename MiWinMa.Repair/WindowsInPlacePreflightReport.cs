/*
 * Holds the result of an in-place Windows setup preflight as one immutable record, keeping coded
 * values such as Mode and the compatibility exit code beside their text forms.
 */
namespace MiWinMa.Repair;

/// <summary>
/// Value equality compares every field, and SupportEndDate may be null.
/// </summary>
public sealed record WindowsInPlacePreflightReport(
    string SourcePath,
    int ImageIndex,
    string ImageName,
    string ImageVersion,
    string MediaBuild,
    string TargetRelease,
    WindowsInPlaceMode Mode,
    string ModeText,
    WindowsSupportState SupportState,
    DateTime? SupportEndDate,
    string SupportText,
    bool EditionMatches,
    bool ArchitectureMatches,
    bool LanguageMatches,
    bool CanKeepAppsAndData,
    bool CanStartAutomaticRepair,
    bool CanStartInteractiveDowngrade,
    int CompatibilityExitCode,
    string CompatibilityExitCodeHex,
    string CompatibilityText,
    string CompatibilityLogPath,
    string Summary
);
