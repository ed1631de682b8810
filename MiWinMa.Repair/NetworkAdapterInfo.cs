/*
 * Holds one network adapter's state as values set only at construction: identity and driver
 * strings, status flags, address lists, an optional index and MTU, and values read from the
 * registry. Read-only properties derive German display labels and comma-joined address texts from
 * those values, and decide whether a DHCP renewal applies. Unset strings default to empty and
 * unset lists to empty arrays.
 */
namespace MiWinMa.Repair;

public sealed class NetworkAdapterInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string InterfaceType { get; init; } = string.Empty;
    public string OperationalStatus { get; init; } = string.Empty;
    public string MacAddress { get; init; } = string.Empty;
    public string PnpInstanceId { get; init; } = string.Empty;
    public string DriverDescription { get; init; } = string.Empty;
    public string DriverProvider { get; init; } = string.Empty;
    public string ComponentId { get; init; } = string.Empty;

    public bool IsUp { get; init; }
    public bool IsDhcpEnabled { get; init; }
    public bool IsVirtual { get; init; }
    public bool IsLoopback { get; init; }

    public string[] IPv4Addresses { get; init; } = Array.Empty<string>();
    public string[] IPv4Masks { get; init; } = Array.Empty<string>();
    public string[] IPv6Addresses { get; init; } = Array.Empty<string>();
    public string[] Gateways { get; init; } = Array.Empty<string>();
    public string[] DnsServers { get; init; } = Array.Empty<string>();
    public string[] DhcpServers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null means the index was not set, which is kept distinct from a real value of zero.
    /// </summary>
    public int? InterfaceIndex { get; init; }
    public int? Mtu { get; init; }

    // --- Advanced / registry columns ---

    public int? RegistryEnableDhcp { get; init; }
    /// <summary>
    /// These registry lists are kept apart from the live address lists above, so the two sources
    /// can differ for the same adapter.
    /// </summary>
    public string[] RegistryIpAddress { get; init; } = Array.Empty<string>();
    public string[] RegistrySubnetMask { get; init; } = Array.Empty<string>();
    public string[] RegistryDefaultGateway { get; init; } = Array.Empty<string>();
    public string[] RegistryNameServer { get; init; } = Array.Empty<string>();
    public string[] RegistryDhcpNameServer { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each row keeps one registry value as name, kind and text, in the order the initializer
    /// supplies.
    /// </summary>
    public IReadOnlyList<NetworkRegistryValueSnapshot> AdvancedRegistry { get; init; }
        = Array.Empty<NetworkRegistryValueSnapshot>();

    // --- Convenience strings ---

    public string StatusText => IsUp ? "Aktiv" : OperationalStatus switch
    {
        "Down" => "Getrennt",
        "Dormant" => "Wartend",
        "NotPresent" => "Nicht vorhanden",
        _ => OperationalStatus
    };

    /// <summary>
    /// Known interface type names map to labels, so "Wireless80211" gives "WLAN"; any other name,
    /// including an empty one, passes through unchanged.
    /// </summary>
    public string TypeText => InterfaceType switch
    {
        "Ethernet" => "Ethernet",
        "Wireless80211" => "WLAN",
        "Ppp" => "VPN / PPP",
        "Loopback" => "Loopback",
        "Tunnel" => "Tunnel",
        _ => InterfaceType
    };

    public string IPv4Text => IPv4Addresses.Length > 0 ? string.Join(", ", IPv4Addresses) : "-";
    public string IPv6Text => IPv6Addresses.Length > 0 ? string.Join(", ", IPv6Addresses) : "-";
    public string GatewayText => Gateways.Length > 0 ? string.Join(", ", Gateways) : "-";
    public string DnsText => DnsServers.Length > 0 ? string.Join(", ", DnsServers) : "-";
    /// <summary>
    /// This reads only IsDhcpEnabled and ignores RegistryEnableDhcp.
    /// </summary>
    public string DhcpText => IsDhcpEnabled ? "DHCP" : "Statisch / manuell";
    public string VirtualText => IsVirtual ? "Virtuell" : "Physisch / direkt";
    /// <summary>
    /// All three conditions must hold. A Name of only spaces gives false, as does a loopback
    /// adapter that has DHCP on.
    /// </summary>
    public bool CanRenewDhcp => IsDhcpEnabled && !IsLoopback && !string.IsNullOrWhiteSpace(Name);
}

/// <summary>
/// Strings default to empty, so a row built with only Name set has an empty Kind and Value.
/// </summary>
public sealed class NetworkRegistryValueSnapshot
{
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}
