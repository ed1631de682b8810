namespace MiWinMa.Repair;

/// <summary>Best-known servicing state reported by DISM.</summary>
public enum WindowsComponentHealthState
{
    /// <summary>
    /// Unknown comes first so a default-initialized value reads as unknown rather than as a real
    /// health state.
    /// </summary>
    Unknown,
    Healthy,
    Repairable,
    NotRepairable,
    Error
}

/// <summary>Windows support state.</summary>
public enum WindowsSupportState
{
    Unknown,
    Supported,
    NearEndOfSupport,
    OutOfSupport
}

/// <summary>Plan-level in-place action.</summary>
public enum WindowsInPlaceMode
{
    /// <summary>
    /// Default value means no plan was determined yet.
    /// </summary>
    Unknown,
    RepairSameVersion,
    Upgrade,
    Downgrade
}

/// <summary>Overall Windows Update subsystem heuristic.</summary>
public enum WindowsUpdateHealthState
{
    Unknown,
    Healthy,
    Attention,
    Broken
}
