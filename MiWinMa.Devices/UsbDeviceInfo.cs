/*
 * An immutable record describing one USB/PnP device function: its identity, location, driver and
 * filter data, plus a kind and a cleanup-safety rating. Read-only computed properties turn these
 * fields into German display strings for a UI and derive whether the function may be removed as a
 * leftover. The two enums supply the classification values that those properties map to labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiWinMa.Devices;

public sealed record UsbDeviceInfo(
    string Name, string DeviceDescription, string Manufacturer, string ClassName, string ClassGuid,
    string InstanceId, string ParentInstanceId, string ContainerId, bool IsPresent, bool IsStarted,
    bool HasProblem, uint ProblemCode, string Location, IReadOnlyList<string> LocationPaths,
    IReadOnlyList<string> HardwareIds, string EnumeratorName,
    string Service, string DriverKey, string DriverProvider, string DriverVersion, string DriverDate, string InfPath,
    IReadOnlyList<string> UpperFilters, IReadOnlyList<string> LowerFilters, UsbDeviceKind Kind,
    UsbCleanupSafety CleanupSafety, string CleanupReason)
{
    /// <summary>
    /// Checks run in order, so code 22 beats HasProblem and an absent device is labelled before
    /// IsStarted is looked at; for example HasProblem true with code 22 gives "Deaktiviert".
    /// </summary>
    public string StatusText => ProblemCode == 22 ? "Deaktiviert" : HasProblem ? "Fehler" : !IsPresent ? "Getrennt / gespeichert" : !IsStarted ? "Vorhanden" : "Aktiv";
    /// <summary>
    /// Other and any unlisted value fall through to the generic "Gerät".
    /// </summary>
    public string KindText => Kind switch { UsbDeviceKind.HostController => "Controller", UsbDeviceKind.Hub => "Hub", UsbDeviceKind.MassStorage => "Speicher", UsbDeviceKind.Hid => "Eingabegerät", UsbDeviceKind.Network => "Netzwerk", UsbDeviceKind.Audio => "Audio", UsbDeviceKind.Bluetooth => "Bluetooth", _ => "Gerät" };
    /// <summary>
    /// The discard arm gives Protected, and any value outside the enum, the red label.
    /// </summary>
    public string CleanupSafetyText => CleanupSafety switch { UsbCleanupSafety.Safe => "Grün – Altbestand", UsbCleanupSafety.Review => "Orange – prüfen", _ => "Rot – geschützt" };
    /// <summary>
    /// Both conditions are required, so a connected device is never offered for cleanup even when
    /// rated Safe.
    /// </summary>
    public bool CanSafeCleanup => !IsPresent && CleanupSafety is UsbCleanupSafety.Safe;
    /// <summary>
    /// Code 0 means no problem code, so HasProblem decides between "-" and the unknown-error text;
    /// codes not listed, such as 29, give "PnP-Problemcode 29".
    /// </summary>
    public string ProblemText => ProblemCode switch
    {
        0 => HasProblem ? "Unbekannter PnP-Fehler" : "-",
        1 => "Code 1 – Gerät nicht korrekt konfiguriert",
        3 => "Code 3 – Treiberproblem / Ressourcenmangel",
        10 => "Code 10 – Gerät kann nicht gestartet werden",
        12 => "Code 12 – Nicht genügend Ressourcen",
        14 => "Code 14 – Neustart erforderlich",
        18 => "Code 18 – Treiber neu installieren",
        19 => "Code 19 – Registry-Konfiguration beschädigt/unvollständig",
        21 => "Code 21 – Gerät wird entfernt",
        22 => "Code 22 – Gerät deaktiviert",
        24 => "Code 24 – Gerät nicht vorhanden / arbeitet nicht korrekt",
        28 => "Code 28 – Treiber nicht installiert",
        31 => "Code 31 – Windows kann erforderliche Treiber nicht laden",
        32 => "Code 32 – Treiberdienst deaktiviert",
        37 => "Code 37 – Treiberinitialisierung fehlgeschlagen",
        38 => "Code 38 – Treiber kann nicht geladen werden",
        39 => "Code 39 – Treiber beschädigt oder fehlt",
        40 => "Code 40 – Treiberinformationen in Registry unvollständig",
        41 => "Code 41 – Treiber geladen, Gerät nicht gefunden",
        43 => "Code 43 – Windows hat das Gerät angehalten",
        45 => "Code 45 – Gerät derzeit nicht angeschlossen",
        47 => "Code 47 – Gerät für sichere Entfernung vorbereitet",
        48 => "Code 48 – Treiber wurde von Windows blockiert",
        52 => "Code 52 – Treibersignatur kann nicht geprüft werden",
        _ => $"PnP-Problemcode {ProblemCode}",
    };
    /// <summary>
    /// Ids and paths are joined one per line for multi-line display, and an empty list shows "-".
    /// </summary>
    public string HardwareIdsText => HardwareIds.Count == 0 ? "-" : string.Join(Environment.NewLine, HardwareIds);
    public string LocationPathsText => LocationPaths.Count == 0 ? "-" : string.Join(Environment.NewLine, LocationPaths);
    /// <summary>
    /// Filters are joined on one line with commas.
    /// </summary>
    public string UpperFiltersText => UpperFilters.Count == 0 ? "-" : string.Join(", ", UpperFilters);
    public string LowerFiltersText => LowerFilters.Count == 0 ? "-" : string.Join(", ", LowerFilters);
    /// <summary>
    /// Blank parts are dropped before joining; provider "X", version "1.0" and blank date and INF
    /// give "X · 1.0", and all blank parts give an empty join, shown as "-".
    /// </summary>
    public string DriverText => string.Join(" · ", new[] { DriverProvider, DriverVersion, DriverDate, InfPath }
        .Where(value => !string.IsNullOrWhiteSpace(value))) is {} text && text.Length > 0 ? text : "-";
}

/// <summary>
/// What a USB/PnP function is; Other is the default for anything not recognised.
/// </summary>
public enum UsbDeviceKind
{
    /// <summary>
    /// Other is the enum's zero value, so an unset kind reads as Other.
    /// </summary>
    Other,
    HostController,
    Hub,
    MassStorage,
    Hid,
    Network,
    Audio,
    Bluetooth
}

/// <summary>
/// Whether a stored function may be removed as a leftover: Safe (green), Review (orange) or
/// Protected (red).
/// </summary>
public enum UsbCleanupSafety
{
    Safe,
    Review,
    Protected
}
