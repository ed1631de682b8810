/*
 * Combines the PnP functions that share one physical USB device into a single row and derives
 * every displayed value from the Members collection: presence, problems, kind, class summary,
 * status and cleanup texts, and a combined search string. Each derived property is recomputed from
 * Members on every read, so nothing is cached and no call order is needed. Two rule sets decide
 * what may be done to the device. CanSafeCleanup combines absence with the given CleanupSafety.
 * CanDeepReinstall and DeepReinstallReason check hub and host-controller kinds, active storage and
 * the per-member sensitivity test in IsSensitiveConfigurationMember.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiWinMa.Devices;

/// <summary>
/// Eine physische USB-/IoT-Zeile der Geräteverwaltung. Mehrere PnP-Funktionen
/// eines Containers, etwa Webcam-Videoteil und Webcam-Mikrofonteil, werden hier
/// zusammengefasst. Die einzelnen Funktionen bleiben aber als Detaildaten vorhanden.
/// </summary>
/// <param name="GroupId">Stabiler interner Zeilenschlüssel.</param>
/// <param name="ContainerId">USB-ContainerID der Funktionen; ohne ContainerID leer.</param>
/// <param name="Name">Gruppenname für die Hauptliste.</param>
/// <param name="Manufacturer">Hersteller für die Hauptliste.</param>
/// <param name="PrimaryDevice">Hauptfunktion für Icon, Kind und technische Detaildaten.</param>
/// <param name="Members">Einzelne PnP-Funktionen unterhalb dieser physischen Zeile.</param>
/// <param name="CleanupSafety">Sicherheitsstufe für Altbestand.</param>
/// <param name="CleanupReason">Kurze fachliche Begründung der Sicherheitsstufe.</param>
public sealed record UsbPhysicalDeviceGroup(
    string GroupId,
    string ContainerId,
    string Name,
    string Manufacturer,
    UsbDeviceInfo PrimaryDevice,
    IReadOnlyList<UsbDeviceInfo> Members,
    UsbCleanupSafety CleanupSafety,
    string CleanupReason)
{
    public int FunctionCount => Members.Count;

    /// <summary>
    /// A group counts as present as soon as any one function is present; an empty Members list
    /// gives false.
    /// </summary>
    public bool IsPresent => Members.Any(static x => x.IsPresent);

    /// <summary>
    /// A member counts as faulty either by its HasProblem flag or by a nonzero ProblemCode, so a
    /// code without the flag still marks the group.
    /// </summary>
    public bool HasProblem => Members.Any(static x => x.HasProblem || x.ProblemCode != 0u);

    public uint HighestProblemCode => Members.FirstOrDefault(static x => x.HasProblem || x.ProblemCode != 0u)?.ProblemCode ?? 0u;

    /// <summary>
    /// Every member must be absent: one present function blocks safe cleanup even when
    /// CleanupSafety is Safe.
    /// </summary>
    public bool CanSafeCleanup => !IsPresent && CleanupSafety == UsbCleanupSafety.Safe;

    public bool HasActiveStorage => Members.Any(static x => x.IsPresent && x.Kind == UsbDeviceKind.MassStorage);

    public bool HasActiveHid => Members.Any(static x => x.IsPresent && x.Kind == UsbDeviceKind.Hid);

    public bool HasFilterDrivers => Members.Any(static x => x.UpperFilters.Count > 0 || x.LowerFilters.Count > 0);

    /// <summary>
    /// Filter drivers also make a member sensitive, so HasFilterDrivers being true implies this is
    /// true as well.
    /// </summary>
    public bool HasSensitiveConfiguration => Members.Any(static x => IsSensitiveConfigurationMember(x));

    /// <summary>
    /// Blocks deep reinstall for any hub or host-controller member, any present mass-storage
    /// function or any sensitive member; an active HID function does not block it.
    /// </summary>
    public bool CanDeepReinstall =>
        !Members.Any(static x => x.Kind is UsbDeviceKind.HostController or UsbDeviceKind.Hub) &&
        !HasActiveStorage &&
        !HasSensitiveConfiguration;

    public string DeepReinstallReason
    {
        get
        {
            // Checks run in a fixed order and the first match wins, so a group with both a hub and
            // an active storage member reports the hub message. Every blocking condition of
            // CanDeepReinstall has a message before the HID and default texts, so those last two
            // appear only when CanDeepReinstall is true.
            if (Members.Any(static x => x.Kind == UsbDeviceKind.HostController))
            {
                return "USB-Hostcontroller werden nicht als normales Gerät neu eingerichtet.";
            }

            if (Members.Any(static x => x.Kind == UsbDeviceKind.Hub))
            {
                return "USB-Hubs werden ausschließlich über den separaten Hub-Deep-Repair behandelt.";
            }

            if (HasActiveStorage)
            {
                return "Aktiver USB-Datenträger: vor Deep Repair zuerst sicher auswerfen.";
            }

            if (HasFilterDrivers)
            {
                return "Mindestens eine Funktion verwendet Upper-/Lower-Filtertreiber. Diese Konfiguration bleibt geschützt.";
            }

            if (HasSensitiveConfiguration)
            {
                return "Gerät besitzt eine schützenswerte Geräte-/Treiberkonfiguration und wird nicht automatisch komplett neu eingerichtet.";
            }

            if (HasActiveHid)
            {
                return "Standard-HID: Deep Repair möglich; Maus/Tastatur kann während der Neuerkennung kurz ausfallen.";
            }

            return "Standard-Gerätekonfiguration: vollständige PnP-Neueinrichtung ist möglich; DriverStore bleibt erhalten.";
        }
    }

    public string StatusText
    {
        get
        {
            // A problem takes precedence over presence, so a present device with a nonzero code
            // shows "Fehler".
            if (HasProblem)
            {
                return "Fehler";
            }

            return IsPresent ? "Aktiv" : "Getrennt / gespeichert";
        }
    }

    /// <summary>
    /// Any value other than Safe or Review falls through to the red protected text.
    /// </summary>
    public string CleanupSafetyText => CleanupSafety switch
    {
        UsbCleanupSafety.Safe => "Grün – Altbestand",
        UsbCleanupSafety.Review => "Orange – prüfen",
        _ => "Rot – geschützt"
    };

    public string KindText
    {
        get
        {
            // Counts distinct member kinds. A webcam whose video and audio functions have
            // different kinds shows "Multifunktion", while a single kind, or no members at all,
            // uses the primary device's text.
            var kinds = Members.Select(static x => x.Kind).Distinct().ToList();
            return kinds.Count > 1 ? "Multifunktion" : PrimaryDevice.KindText;
        }
    }

    public string FunctionText => FunctionCount == 1 ? "1 Funktion" : $"{FunctionCount} Funktionen";

    public string ClassSummary
    {
        get
        {
            // Blank class names are dropped and names differing only in case are merged before
            // alphabetic sorting; "-" stands for no names.
            var classes = Members
                .Select(static x => x.ClassName)
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(static x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return classes.Count == 0 ? "-" : string.Join(", ", classes);
        }
    }

    public string Location => FirstNonEmpty(PrimaryDevice.Location, Members.Select(static x => x.Location));

    public string ProblemText
    {
        get
        {
            // Collects one problem text per case-insensitive distinct value from the faulty
            // members, in member order.
            var problems = Members
                .Where(static x => x.HasProblem || x.ProblemCode != 0u)
                .Select(static x => x.ProblemText)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return problems.Count == 0 ? "-" : string.Join("; ", problems);
        }
    }

    public string MemberSummary
    {
        get
        {
            return string.Join(
                System.Environment.NewLine,
                Members.Select(static x => $"• {x.Name} [{x.ClassName}] – {x.StatusText}"));
        }
    }

    public string SearchText
    {
        get
        {
            // Joins the group fields and the per-member identifiers with single spaces into one
            // string; blank fields leave extra spaces.
            return string.Join(
                " ",
                Name,
                Manufacturer,
                ContainerId,
                GroupId,
                ClassSummary,
                CleanupReason,
                string.Join(" ", Members.Select(static x => $"{x.Name} {x.Manufacturer} {x.ClassName} {x.InstanceId} {x.HardwareIdsText} {x.Service} {x.InfPath}")));
        }
    }

    /// <summary>
    /// Returns true at the first matching rule, checked in this order: filter drivers, network or
    /// Bluetooth kind, printer, print queue, image or camera class, then the driver provider and
    /// manufacturer tests.
    /// </summary>
    private static bool IsSensitiveConfigurationMember(UsbDeviceInfo device)
    {
        // Webcams und andere Medientreiber sind herstellerspezifisch. Wenn Windows für Kamera,
        // Mikrofon oder Multimedia einen echten Geräte-/DriverStore-Eintrag trägt, darf dieser nicht
        // als generischer USB-Altbestand behandelt werden. Ein leerer Provider allein reicht dabei
        // nicht als Rot-Kriterium, denn die Audio-Optik-Funktion einer Standard-Webcam kann
        // generisch registriert sein.
        if (device.UpperFilters.Count > 0 || device.LowerFilters.Count > 0)
        {
            return true;
        }

        if (device.Kind is UsbDeviceKind.Network or UsbDeviceKind.Bluetooth)
        {
            return true;
        }

        if (device.ClassName.Equals("Printer", System.StringComparison.OrdinalIgnoreCase) ||
            device.ClassName.Equals("PrintQueue", System.StringComparison.OrdinalIgnoreCase) ||
            device.ClassName.Equals("Image", System.StringComparison.OrdinalIgnoreCase) ||
            device.ClassName.Equals("Camera", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A null provider or manufacturer becomes empty so that the string tests below cannot
        // throw.
        var provider = device.DriverProvider ?? string.Empty;
        var manufacturer = device.Manufacturer ?? string.Empty;
        // Any nonblank provider whose text does not contain "Microsoft" marks the member as
        // sensitive.
        if (!string.IsNullOrWhiteSpace(provider) &&
            !provider.Contains("Microsoft", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // With no provider, the manufacturer decides. Text containing "Standard" or starting with
        // "(" passes, but an empty manufacturer counts as sensitive because it contains neither
        // word and does not start with "(".
        if (string.IsNullOrWhiteSpace(provider) &&
            !manufacturer.Contains("Microsoft", System.StringComparison.OrdinalIgnoreCase) &&
            !manufacturer.Contains("Standard", System.StringComparison.OrdinalIgnoreCase) &&
            !manufacturer.StartsWith("(", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static string FirstNonEmpty(string preferred, IEnumerable<string> alternatives)
    {
        // A whitespace-only preferred value counts as empty; if all alternatives are blank as
        // well, "-" is returned.
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            return preferred;
        }

        return alternatives.FirstOrDefault(static x => !string.IsNullOrWhiteSpace(x)) ?? "-";
    }
}
