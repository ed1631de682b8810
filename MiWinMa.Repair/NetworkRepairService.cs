/*
 * Diagnoses network adapters and offers three repairs: renewing a DHCP lease, clearing the DNS and
 * ARP caches, and resetting Winsock. AnalyzeAsync builds one NetworkAdapterInfo per interface from
 * .NET's interface data plus a chain of registry keys. The renewal and the Winsock reset analyze
 * again, then WriteSnapshotAsync stores the adapters and the network profiles as JSON. Only if
 * that works does RunUnderTransactionAsync record a transaction step and run the tool. The cache
 * flush writes no snapshot and opens no transaction. All three repairs return a failure before
 * doing anything unless IPrivilegeService reports administrator rights.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using MiWinMa.Core.Logging;
using MiWinMa.Core.Paths;
using MiWinMa.Core.Processes;
using MiWinMa.Core.Results;
using MiWinMa.Core.Security;
using MiWinMa.Core.Transactions;

namespace MiWinMa.Repair;

/// <summary>
/// Reads the adapters through .NET's network information and the registry; every change goes
/// through ipconfig or netsh, DHCP renewal and Winsock reset after a network snapshot and under a
/// transaction.
/// </summary>
public sealed class NetworkRepairService : INetworkRepairService
{
    /// <summary>
    /// Class segment of the registry path under Control\Network where each interface has a subkey
    /// named by its Id; ReadAdapter reads the PnPInstanceId from that subkey's Connection key.
    /// </summary>
    private const string NetworkClass = "{4D36E972-E325-11CE-BFC1-08002BE10318}";

    /// <summary>
    /// The Tcpip interface values NetworkAdapterInfo has columns for; every other value of the key
    /// goes to AdvancedRegistry.
    /// </summary>
    private static readonly string[] FixedTcpipValues =
        ["EnableDHCP", "IPAddress", "SubnetMask", "DefaultGateway", "NameServer", "DhcpNameServer"];

    private readonly IPrivilegeService _privileges;
    private readonly ITransactionService _transactions;
    private readonly IAppLogger _logger;
    private readonly string _backupFolder;

    public NetworkRepairService(
        IPrivilegeService privileges,
        ITransactionService transactions,
        AppPaths paths,
        IAppLogger logger)
    {
        _privileges = privileges;
        _transactions = transactions;
        _logger = logger;
        // Snapshots and Winsock catalog dumps go to the Network subfolder of the application's
        // backup folder.
        _backupFolder = Path.Combine(paths.Backups, "Network");
    }

    /// <summary>
    /// Runs on the thread pool because the interface and registry reads are synchronous, and the
    /// token only keeps the work from starting. Adapters that are up come first, since a descending
    /// sort on a bool puts true before false. Within each group they sort by name, ignoring case,
    /// in the current culture.
    /// </summary>
    public Task<IReadOnlyList<NetworkAdapterInfo>> AnalyzeAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<NetworkAdapterInfo>>(
            () => NetworkInterface.GetAllNetworkInterfaces()
                .Select(ReadAdapter)
                .OrderByDescending(x => x.IsUp)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
            cancellationToken);

    public async Task<OperationResult> RenewDhcpAsync(string adapterId, CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Die DHCP-Erneuerung benötigt Administratorrechte.");

        // The adapter is looked up again right before the change, so a static configuration set
        // since the last analysis is still refused.
        var adapters = await AnalyzeAsync(cancellationToken);
        // Matches the Id without regard to case; an adapter that has gone since the user's
        // analysis leaves adapter null, which RenewRefusal turns into its own message.
        var adapter = adapters.FirstOrDefault(x => x.Id.Equals(adapterId, StringComparison.OrdinalIgnoreCase));
        if (RenewRefusal(adapter) is { } refusal)
            return OperationResult.Fail(refusal);

        // The snapshot holds every analyzed adapter, not only the target, with the target's Id and
        // name stored separately, so the full network state before the renewal is on disk.
        var snapshot = await WriteSnapshotAsync("DHCP-Renew", adapter, adapters, cancellationToken);
        if (snapshot.Error is not null)
            return OperationResult.Fail("DHCP-Erneuerung abgebrochen: Netzwerk-Snapshot fehlgeschlagen.", snapshot.Error);

        // adapter! cannot be null here because RenewRefusal refuses a null adapter. The adapter's
        // connection name, not its Id, is passed to ipconfig /renew. needsRestart is false, so a
        // zero exit code completes the transaction.
        return await RunUnderTransactionAsync(
            "Netzwerk – DHCP-Lease erneuern",
            new TransactionStep
            {
                Module = "NetworkRepair",
                Action = "DHCP-Renew",
                Description = $"DHCP-Lease des Adapters {adapter!.Name} mit ipconfig /renew erneuern.",
                Risk = RiskLevel.Orange,
                RollbackData = { ["NetworkSnapshot"] = snapshot.Path!, ["AdapterId"] = adapter.Id, ["AdapterName"] = adapter.Name }
            },
            "ipconfig.exe",
            ["/renew", adapter.Name],
            $"DHCP-Lease für {adapter.Name} wurde erneuert.",
            $"Netzwerk-Snapshot: {snapshot.Path}",
            false,
            cancellationToken);
    }

    /// <summary>
    /// Unlike the other two repairs, this one opens no transaction. The ARP command runs even when
    /// the DNS flush has failed.
    /// </summary>
    public async Task<OperationResult> RepairCachesAsync(CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Die Reparatur der Netzwerk-Caches benötigt Administratorrechte.");

        // Both caches only hold learned entries that Windows fills again, so nothing is saved first.
        var dns = await ProcessRunner.RunAsync("ipconfig.exe", ["/flushdns"], cancellationToken: cancellationToken);
        var arp = await ProcessRunner.RunAsync("netsh.exe", ["interface", "ip", "delete", "arpcache"], cancellationToken: cancellationToken);
        var details = $"ipconfig /flushdns: {dns.Output}{Environment.NewLine}netsh interface ip delete arpcache: {arp.Output}";
        _logger.Info($"Netzwerk-Caches geleert (DNS Exitcode {dns.ExitCode}, ARP Exitcode {arp.ExitCode}).", "NetworkRepair");

        // Example: DNS exit code 0 and ARP exit code 1 match (0, _) and give a warning; only two
        // non-zero codes give a failure.
        return (dns.ExitCode, arp.ExitCode) switch
        {
            (0, 0) => OperationResult.Ok("DNS-Resolvercache und ARP-Cache wurden geleert.", details),
            (0, _) or (_, 0) => OperationResult.Warn("Nur einer der beiden Netzwerk-Caches konnte geleert werden.", details),
            _ => OperationResult.Fail("DNS- und ARP-Cache konnten nicht geleert werden.", details)
        };
    }

    public async Task<OperationResult> ResetWinsockAsync(CancellationToken cancellationToken = default)
    {
        if (!_privileges.IsAdministrator)
            return OperationResult.Fail("Der Winsock-Reset benötigt Administratorrechte.");

        // The snapshot has no target adapter and is written before anything changes; a snapshot
        // error stops the reset before netsh runs.
        var snapshot = await WriteSnapshotAsync("Winsock-Reset", null, await AnalyzeAsync(cancellationToken), cancellationToken);
        if (snapshot.Error is not null)
            return OperationResult.Fail("Winsock-Reset abgebrochen: Netzwerk-Snapshot fehlgeschlagen.", snapshot.Error);

        // The catalog dump documents the layered service providers the reset removes.
        var catalog = await ProcessRunner.RunAsync("netsh.exe", ["winsock", "show", "catalog"], cancellationToken: cancellationToken);
        // If the catalog cannot be read, the reset stops, so a reset never runs without a catalog
        // dump in its rollback data.
        if (catalog.ExitCode != 0)
            return OperationResult.Fail("Winsock-Reset abgebrochen: Der Winsock-Katalog konnte nicht gesichert werden.", catalog.Output);

        // ChangeExtension swaps the snapshot's extension, so the dump sits next to the snapshot
        // with the same base name. Only standard output is written to the file; the failure path
        // above reports Output instead.
        var dump = Path.ChangeExtension(snapshot.Path!, ".winsock-catalog.txt");
        await File.WriteAllTextAsync(dump, catalog.StdOut, cancellationToken);

        // needsRestart is true, so a successful reset leaves the transaction pending a reboot and
        // returns a restart result instead of a plain success.
        return await RunUnderTransactionAsync(
            "Netzwerk – Winsock-Reset",
            new TransactionStep
            {
                Module = "NetworkRepair",
                Action = "Winsock-Reset",
                Description = "Winsock-Katalog mit netsh winsock reset zurücksetzen.",
                Risk = RiskLevel.Orange,
                RollbackData = { ["NetworkSnapshot"] = snapshot.Path!, ["WinsockCatalog"] = dump }
            },
            "netsh.exe",
            ["winsock", "reset"],
            "Winsock-Katalog wurde zurückgesetzt. Ein Windows-Neustart ist erforderlich.",
            $"Netzwerk-Snapshot: {snapshot.Path}{Environment.NewLine}Winsock-Katalog: {dump}",
            true,
            cancellationToken);
    }

    /// <summary>
    /// Null when the adapter may renew its lease, otherwise the German reason for refusing.
    /// </summary>
    internal static string? RenewRefusal(NetworkAdapterInfo? adapter) => adapter switch
    {
        null => "Der Netzwerkadapter wurde nicht mehr gefunden. Bitte erneut analysieren.",
        { IsDhcpEnabled: false } => $"{adapter.Name} ist statisch konfiguriert; die DHCP-Erneuerung bleibt gesperrt.",
        { CanRenewDhcp: false } => $"{adapter.Name} kann keine DHCP-Lease erneuern.",
        _ => null
    };

    /// <summary>
    /// Physical network cards carry NCF_PHYSICAL (0x4) in their class key's Characteristics; an
    /// adapter without it, without a device, or enumerated by software (ROOT, SWD) is virtual.
    /// </summary>
    internal static bool IsVirtualAdapter(int? characteristics, string pnpInstanceId) =>
        characteristics is not { } value ||
        (value & 0x4) == 0 ||
        pnpInstanceId.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) ||
        pnpInstanceId.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// REG_MULTI_SZ lists come as arrays; NameServer and DhcpNameServer are one string separated by
    /// commas or spaces.
    /// </summary>
    internal static string[] SplitRegistryList(object? value) => value switch
    {
        string[] items => items.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(),
        string text => text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        _ => []
    };

    /// <summary>
    /// Any registry key in the chain that is missing or unreadable comes back null. The fields that
    /// depend on it then stay empty strings, empty arrays or null, and the whole analysis does not
    /// fail.
    /// </summary>
    private static NetworkAdapterInfo ReadAdapter(NetworkInterface nic)
    {
        var ip = nic.GetIPProperties();
        // Without IPv4 support v4 stays null, so IsDhcpEnabled is false and InterfaceIndex and Mtu
        // are null; RenewRefusal then refuses such an adapter as statically configured.
        var v4 = nic.Supports(NetworkInterfaceComponent.IPv4) ? ip.GetIPv4Properties() : null;
        // Listed once so that IPv4Addresses and IPv4Masks line up index by index.
        var unicast4 = ip.UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork).ToList();

        // Device identity: the connection key names the PnP instance, whose Driver value points at
        // the adapter's key under the network class.
        using var tcpip = OpenMachineKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nic.Id);
        using var connection = OpenMachineKey($@"SYSTEM\CurrentControlSet\Control\Network\{NetworkClass}\{nic.Id}\Connection");
        var pnpId = connection?.GetValue("PnPInstanceId") as string ?? string.Empty;
        // An empty PnPInstanceId skips the lookup; otherwise the path would end in a backslash and
        // open the Enum root itself.
        using var device = pnpId.Length == 0 ? null : OpenMachineKey(@"SYSTEM\CurrentControlSet\Enum\" + pnpId);
        // The Driver value is the adapter's relative path under Control\Class, which holds
        // DriverDesc, ProviderName, ComponentId and Characteristics. Characteristics reaches
        // IsVirtualAdapter only if it is stored as a DWORD, since any other kind fails the "as
        // int?" and counts as virtual.
        using var driver = device?.GetValue("Driver") is string driverKey
            ? OpenMachineKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driverKey)
            : null;
        // For the slice below: without a ';' LastIndexOf returns -1, so the slice starts at 0 and
        // keeps the whole string, and an empty Mfg stays empty.
        var manufacturer = device?.GetValue("Mfg") as string ?? string.Empty;

        // MacAddress writes each byte as two uppercase hex digits joined by '-', which gives an
        // empty string for an interface with no hardware address. AdvancedRegistry formats values
        // by type: multi-strings joined with ", ", binary as uppercase hex without separators, and
        // other kinds in the invariant culture, for example a DWORD 1500 as "1500".
        return new NetworkAdapterInfo
        {
            Id = nic.Id,
            Name = nic.Name,
            Description = nic.Description,
            // Mfg may be an indirect string such as "@net.inf,%msft%;Microsoft".
            Manufacturer = manufacturer[(manufacturer.LastIndexOf(';') + 1)..],
            InterfaceType = nic.NetworkInterfaceType.ToString(),
            OperationalStatus = nic.OperationalStatus.ToString(),
            MacAddress = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2"))),
            PnpInstanceId = pnpId,
            DriverDescription = driver?.GetValue("DriverDesc") as string ?? string.Empty,
            DriverProvider = driver?.GetValue("ProviderName") as string ?? string.Empty,
            ComponentId = driver?.GetValue("ComponentId") as string ?? string.Empty,
            IsUp = nic.OperationalStatus == OperationalStatus.Up,
            IsDhcpEnabled = v4?.IsDhcpEnabled == true,
            IsVirtual = IsVirtualAdapter(driver?.GetValue("Characteristics") as int?, pnpId),
            IsLoopback = nic.NetworkInterfaceType == NetworkInterfaceType.Loopback,
            IPv4Addresses = unicast4.Select(x => x.Address.ToString()).ToArray(),
            IPv4Masks = unicast4.Select(x => x.IPv4Mask.ToString()).ToArray(),
            IPv6Addresses = ip.UnicastAddresses
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetworkV6)
                .Select(x => x.Address.ToString())
                .ToArray(),
            Gateways = ip.GatewayAddresses.Select(x => x.Address.ToString()).ToArray(),
            DnsServers = ip.DnsAddresses.Select(x => x.ToString()).ToArray(),
            DhcpServers = ip.DhcpServerAddresses.Select(x => x.ToString()).ToArray(),
            InterfaceIndex = v4?.Index,
            Mtu = v4?.Mtu,
            RegistryEnableDhcp = tcpip?.GetValue("EnableDHCP") as int?,
            RegistryIpAddress = SplitRegistryList(tcpip?.GetValue("IPAddress")),
            RegistrySubnetMask = SplitRegistryList(tcpip?.GetValue("SubnetMask")),
            RegistryDefaultGateway = SplitRegistryList(tcpip?.GetValue("DefaultGateway")),
            RegistryNameServer = SplitRegistryList(tcpip?.GetValue("NameServer")),
            RegistryDhcpNameServer = SplitRegistryList(tcpip?.GetValue("DhcpNameServer")),
            AdvancedRegistry = tcpip is null
                ? []
                : tcpip.GetValueNames()
                    .Where(name => !FixedTcpipValues.Contains(name, StringComparer.OrdinalIgnoreCase))
                    .Select(name => new NetworkRegistryValueSnapshot
                    {
                        Name = name,
                        Kind = tcpip.GetValueKind(name).ToString(),
                        Value = tcpip.GetValue(name) switch
                        {
                            string[] items => string.Join(", ", items),
                            byte[] bytes => Convert.ToHexString(bytes),
                            var other => Convert.ToString(other, CultureInfo.InvariantCulture) ?? string.Empty
                        }
                    })
                    .ToList()
        };
    }

    /// <summary>
    /// Null when the key is missing or this account may not read it.
    /// </summary>
    private static RegistryKey? OpenMachineKey(string path)
    {
        // Only these two access exceptions are turned into null, so any other exception from
        // OpenSubKey still reaches the caller of AnalyzeAsync. OpenSubKey with only a path opens
        // the key read-only.
        try
        {
            return Registry.LocalMachine.OpenSubKey(path);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each subkey of the Profiles key becomes one entry named by its subkey name, and a missing
    /// Profiles key gives an empty list. A subkey that cannot be opened still yields an entry with
    /// empty texts and a null Category. Category is kept only when stored as a DWORD.
    /// </summary>
    private static IReadOnlyList<NetworkProfileSnapshot> ReadProfiles()
    {
        using var profiles = OpenMachineKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles");
        return profiles?.GetSubKeyNames().Select(name =>
        {
            // profiles cannot be null inside the lambda because the ?. above skips the whole
            // Select when it is null.
            using var profile = profiles.OpenSubKey(name);
            return new NetworkProfileSnapshot
            {
                ProfileGuid = name,
                ProfileName = profile?.GetValue("ProfileName") as string ?? string.Empty,
                Description = profile?.GetValue("Description") as string ?? string.Empty,
                Category = profile?.GetValue("Category") as int?
            };
        }).ToList() ?? [];
    }

    /// <summary>
    /// Returns the failure as a tuple instead of throwing, so callers can refuse the change with
    /// their own German message. Cancellation is left out of the catch and still propagates.
    /// Profiles are read here, so they reflect the state right before the change.
    /// </summary>
    private async Task<(string? Path, string? Error)> WriteSnapshotAsync(
        string action,
        NetworkAdapterInfo? target,
        IReadOnlyList<NetworkAdapterInfo> adapters,
        CancellationToken cancellationToken)
    {
        try
        {
            var document = new NetworkSnapshotDocument
            {
                Action = action,
                TargetAdapterId = target?.Id,
                TargetAdapterName = target?.Name,
                Adapters = adapters,
                Profiles = ReadProfiles()
            };
            // The file name prefix joins the action, for example "Network-DHCP-Renew" or
            // "Network-Winsock-Reset".
            return (await JsonSnapshot.WriteAsync(_backupFolder, "Network-" + action, document, cancellationToken), null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.Error("Netzwerk-Snapshot konnte nicht erstellt werden.", exception, "NetworkRepair");
            return (null, exception.Message);
        }
    }

    /// <summary>
    /// Opens the transaction, runs the tool and closes the transaction: completed, or pending a
    /// reboot when the change only takes effect after a restart.
    /// </summary>
    private async Task<OperationResult> RunUnderTransactionAsync(
        string title,
        TransactionStep step,
        string fileName,
        string[] arguments,
        string successMessage,
        string details,
        bool needsRestart,
        CancellationToken cancellationToken)
    {
        // The transaction and its step with the rollback data are recorded before the tool runs,
        // so even a failed or cancelled run leaves a transaction marked failed.
        var transaction = await _transactions.CreateAsync(title, cancellationToken);
        await _transactions.AddStepAsync(transaction.Id, step, cancellationToken);

        try
        {
            var result = await ProcessRunner.RunAsync(fileName, arguments, cancellationToken: cancellationToken);
            // The tool's output is appended after a blank line to the details the caller passed
            // in, such as the snapshot path.
            details += Environment.NewLine + Environment.NewLine + result.Output;

            if (result.ExitCode != 0)
            {
                // The closing calls use CancellationToken.None so the transaction is still marked
                // after the caller has cancelled.
                await _transactions.FailAsync(transaction.Id, $"{title}: Exitcode {result.ExitCode}.", CancellationToken.None);
                return OperationResult.Fail($"{title} ist fehlgeschlagen (Exitcode {result.ExitCode}).", details);
            }

            _logger.Info(successMessage, "NetworkRepair");
            if (!needsRestart)
            {
                await _transactions.CompleteAsync(transaction.Id, successMessage, CancellationToken.None);
                return OperationResult.Ok(successMessage, details);
            }

            await _transactions.MarkPendingRebootAsync(transaction.Id, successMessage, CancellationToken.None);
            return OperationResult.Restart(successMessage, details);
        }
        catch (Exception exception)
        {
            _logger.Error($"{title} fehlgeschlagen.", exception, "NetworkRepair");
            // A cancellation is recorded as a failure first and then rethrown; any other exception
            // becomes a failed result carrying its message.
            await _transactions.FailAsync(transaction.Id, exception.Message, CancellationToken.None);
            if (exception is OperationCanceledException)
                throw;
            return OperationResult.Fail($"{title} ist fehlgeschlagen.", exception.Message);
        }
    }
}
