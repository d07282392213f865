using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using PelroTro.Core.Routing;
using PelroTro.Windows.Privileged;
using Microsoft.Extensions.Logging;

namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// Reads the Windows LAN adapters, judges them against the published routes, adds and removes the
/// temporary LAN address (recorded on disk first, so it can be removed after a crash) and scans a subnet.
/// </summary>
public sealed class WindowsLanAdapterService : ILanAdapterService
{
    private const int MaxScanHosts = 1024;
    private const int ScanParallelism = 32;
    private const int PingTimeoutMs = 700;
    private static readonly JsonSerializerOptions StateJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly string[] VirtualMarkers =
    [
        "virtual", "hyper-v", "vethernet", "vmware", "virtualbox", "vpn", "tap-windows", "wintun",
        "wireguard", "zerotier", "tailscale", "hamachi", "pelrotro", "npcap", "loopback"
    ];

    private readonly ILanNetworkCommandRunner _runner;
    private readonly ILogger<WindowsLanAdapterService> _logger;
    private readonly string _statePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WindowsLanAdapterService(
        ILanNetworkCommandRunner runner,
        ILogger<WindowsLanAdapterService> logger,
        string? stateDirectory = null)
    {
        _runner = runner;
        _logger = logger;
        _statePath = Path.Combine(
            stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelroTro"),
            "lan-temporary-address.json");
    }

    public LanNetworkSnapshot CaptureSnapshot(IEnumerable<string>? publishedRoutes = null, string? selectedInterfaceId = null)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(Describe)
            .OfType<LanAdapterDescriptor>()
            .OrderBy(adapter => adapter.InterfaceIndex)
            .ToArray();
        return new LanNetworkSnapshot(
            DateTimeOffset.UtcNow,
            adapters,
            Diagnose(adapters, publishedRoutes?.ToArray() ?? [], selectedInterfaceId));
    }

    public TemporaryLanAddressState? GetTemporaryAddressState() => ReadState();

    public async Task<TemporaryLanAddressState> ApplyTemporaryAddressAsync(
        string interfaceId,
        string address,
        int prefixLength,
        CancellationToken cancellationToken = default)
    {
        interfaceId = PrivilegedNetworkValidation.NormalizeInterface(interfaceId);
        PrivilegedNetworkValidation.ValidateLanAddress(address, prefixLength);
        address = IPAddress.Parse(address).ToString();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var adapter = FindAdapter(interfaceId);
            if (adapter.Status != OperationalStatus.Up)
            {
                throw new InvalidOperationException($"Адаптер «{adapter.Name}» не подключён к сети.");
            }

            var current = ReadState();
            if (CanReuseTemporaryAddressState(current, adapter, address, prefixLength))
            {
                return current!;
            }

            if (current is { CreatedByPelroTro: true })
            {
                await RestoreCoreAsync(current, cancellationToken).ConfigureAwait(false);
                adapter = FindAdapter(interfaceId);
            }

            if (adapter.Addresses.Any(existing => existing.Address == address))
            {
                // The address is the adapter's own: nothing to add and nothing to remove later.
                return new TemporaryLanAddressState(adapter.Id, adapter.InterfaceIndex, address, prefixLength, false, DateTimeOffset.UtcNow);
            }

            var state = new TemporaryLanAddressState(
                adapter.Id,
                adapter.InterfaceIndex,
                address,
                prefixLength,
                true,
                DateTimeOffset.UtcNow,
                new LanInterfaceConfigurationBaseline(adapter.DhcpEnabled, adapter.Addresses, adapter.Gateways, adapter.DnsServers));
            WriteState(state);
            await _runner.RunPowerShellAsync(string.Join(Environment.NewLine,
                FindAdapterScript(adapter.Id),
                $"New-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress {Quote(address)} -PrefixLength {prefixLength} -AddressFamily IPv4 -SkipAsSource $true -PolicyStore ActiveStore | Out-Null",
                $"if (-not (Get-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress {Quote(address)} -AddressFamily IPv4 -ErrorAction SilentlyContinue)) {{ throw 'PELROTRO_ADDRESS_VERIFY_FAILED: временный адрес не появился на адаптере' }}"),
                cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Temporary LAN address {Address}/{Prefix} added to {Adapter}", address, prefixLength, adapter.Name);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestoreTemporaryAddressAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = ReadState();
            if (state is { CreatedByPelroTro: true })
            {
                await RestoreCoreAsync(state, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                File.Delete(_statePath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<LanScanReply>> ScanSubnetAsync(
        string interfaceId,
        string cidr,
        string? preferredTarget = null,
        CancellationToken cancellationToken = default)
    {
        if (!CidrBlock.TryParse(cidr, out var block) || block!.Network.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Укажите подсеть IPv4 в виде адрес/префикс.", nameof(cidr));
        }

        var adapter = FindAdapter(PrivilegedNetworkValidation.NormalizeInterface(interfaceId));
        var source = adapter.Addresses.Select(item => item.Address)
            .FirstOrDefault(item => IPAddress.TryParse(item, out var parsed) && block.Contains(parsed))
            ?? throw new InvalidOperationException($"У адаптера «{adapter.Name}» нет адреса в сети {block}. Сначала задайте временный адрес.");
        var targets = EnumerateScanTargets(block, source, preferredTarget);
        var replies = new LanScanReply[targets.Count];
        using var limiter = new SemaphoreSlim(ScanParallelism);
        await Task.WhenAll(targets.Select(async (target, index) =>
        {
            await limiter.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                replies[index] = await _runner.PingFromAddressAsync(source, target, PingTimeoutMs, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                limiter.Release();
            }
        })).ConfigureAwait(false);
        return replies;
    }

    /// <summary>A stored temporary address still counts when it is ours, on this adapter and still present there.</summary>
    public static bool CanReuseTemporaryAddressState(
        TemporaryLanAddressState? state,
        LanAdapterDescriptor adapter,
        string? address,
        int prefixLength) =>
        state is { CreatedByPelroTro: true } &&
        SameInterface(state.InterfaceId, adapter.Id) &&
        state.InterfaceIndex == adapter.InterfaceIndex &&
        !string.IsNullOrWhiteSpace(address) &&
        string.Equals(state.Address, address.Trim(), StringComparison.Ordinal) &&
        state.PrefixLength == prefixLength &&
        adapter.Addresses.Any(item => item.Address == state.Address && item.PrefixLength == state.PrefixLength);

    /// <summary>Problems of the selected adapter against the published routes.</summary>
    public static IReadOnlyList<LanDiagnosticIssue> Diagnose(
        IReadOnlyList<LanAdapterDescriptor> adapters,
        IReadOnlyList<string> publishedRoutes,
        string? selectedInterfaceId)
    {
        var issues = new List<LanDiagnosticIssue>();
        var routes = new List<CidrBlock>();
        foreach (var route in publishedRoutes.Where(route => !string.IsNullOrWhiteSpace(route)))
        {
            if (CidrBlock.TryParse(route, out var block) && block!.Network.AddressFamily == AddressFamily.InterNetwork && route.Contains('/'))
            {
                routes.Add(block);
            }
            else
            {
                issues.Add(new("LAN_ROUTE_INVALID", LanDiagnosticSeverity.Error, $"Маршрут «{route}» не является подсетью IPv4."));
            }
        }

        var connected = adapters.Where(adapter => adapter.Status == OperationalStatus.Up).ToArray();
        if (string.IsNullOrWhiteSpace(selectedInterfaceId))
        {
            if (routes.Count == 0)
            {
                return issues;
            }

            var candidates = connected.Where(adapter => routes.Any(route => HasAddressIn(adapter, route))).ToArray();
            issues.Add(candidates.Length switch
            {
                0 => new("LAN_ADAPTER_NOT_SELECTED", LanDiagnosticSeverity.Warning, "Адаптер локальной сети не выбран, и ни у одного адаптера нет адреса в опубликованной сети."),
                1 => new("LAN_ADAPTER_AUTO", LanDiagnosticSeverity.Information, $"Адаптер локальной сети не выбран; подходит «{candidates[0].Name}»."),
                _ => new("LAN_ADAPTER_AMBIGUOUS", LanDiagnosticSeverity.Warning, "Адрес в опубликованной сети есть у нескольких адаптеров. Выберите адаптер локальной сети.")
            });
            return issues;
        }

        var selected = adapters.FirstOrDefault(adapter => SameInterface(adapter.Id, selectedInterfaceId));
        if (selected is null)
        {
            issues.Add(new("LAN_ADAPTER_NOT_FOUND", LanDiagnosticSeverity.Error, "Выбранный адаптер локальной сети не найден."));
            return issues;
        }

        if (selected.Status != OperationalStatus.Up)
        {
            issues.Add(new("LAN_ADAPTER_DOWN", LanDiagnosticSeverity.Error, $"Адаптер «{selected.Name}» не подключён к сети."));
        }

        if (selected.IsLikelyVirtual)
        {
            issues.Add(new("LAN_ADAPTER_VIRTUAL", LanDiagnosticSeverity.Warning, $"Адаптер «{selected.Name}» похож на виртуальный."));
        }

        foreach (var route in routes)
        {
            if (!HasAddressIn(selected, route))
            {
                issues.Add(new("LAN_ROUTE_NOT_ON_ADAPTER", LanDiagnosticSeverity.Warning, $"У адаптера «{selected.Name}» нет адреса в сети {route}: нужен временный адрес."));
            }

            foreach (var other in connected.Where(adapter => adapter != selected && HasAddressIn(adapter, route)))
            {
                issues.Add(new("LAN_ROUTE_ON_OTHER_ADAPTER", LanDiagnosticSeverity.Warning, $"Сеть {route} есть и на адаптере «{other.Name}»."));
            }
        }

        return issues;
    }

    /// <summary>Hosts of the subnet to ping: the preferred target first, without the network, broadcast and source addresses.</summary>
    public static IReadOnlyList<string> EnumerateScanTargets(CidrBlock block, string sourceAddress, string? preferredTarget)
    {
        var network = BinaryPrimitives.ReadUInt32BigEndian(block.Network.GetAddressBytes());
        var size = block.PrefixLength == 0 ? 1UL << 32 : 1UL << (32 - block.PrefixLength);
        var first = block.PrefixLength >= 31 ? 0UL : 1UL;
        var last = block.PrefixLength >= 31 ? size - 1 : size - 2;
        var targets = new List<string>();
        if (IPAddress.TryParse(preferredTarget, out var preferred) && block.Contains(preferred) && preferred.ToString() != sourceAddress)
        {
            targets.Add(preferred.ToString());
        }

        for (var offset = first; offset <= last && targets.Count < MaxScanHosts; offset++)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(network + offset));
            var host = new IPAddress(bytes).ToString();
            if (host != sourceAddress && !targets.Contains(host))
            {
                targets.Add(host);
            }
        }

        return targets;
    }

    public static bool IsLikelyVirtual(string name, string description, NetworkInterfaceType type) =>
        type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel ||
        VirtualMarkers.Any(marker =>
            name.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
            description.Contains(marker, StringComparison.OrdinalIgnoreCase));

    private static bool SameInterface(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
        string.Equals(left.Trim().Trim('{', '}'), right.Trim().Trim('{', '}'), StringComparison.OrdinalIgnoreCase);

    private static bool HasAddressIn(LanAdapterDescriptor adapter, CidrBlock route) =>
        adapter.Addresses.Any(address => IPAddress.TryParse(address.Address, out var parsed) && route.Contains(parsed));

    private static LanAdapterDescriptor? Describe(NetworkInterface network)
    {
        try
        {
            var properties = network.GetIPProperties();
            IPv4InterfaceProperties? ipv4;
            try
            {
                ipv4 = properties.GetIPv4Properties();
            }
            catch (NetworkInformationException)
            {
                ipv4 = null;
            }

            if (ipv4 is null)
            {
                return null;
            }

            var addresses = properties.UnicastAddresses
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => new LanIpv4Address(address.Address.ToString(), address.PrefixLength))
                .ToArray();
            var gateways = properties.GatewayAddresses
                .Select(gateway => gateway.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
                .Select(address => address.ToString())
                .ToArray();
            var dns = properties.DnsAddresses
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.ToString())
                .ToArray();
            return new LanAdapterDescriptor(
                network.Id,
                ipv4.Index,
                network.Name,
                network.Description,
                network.OperationalStatus,
                network.NetworkInterfaceType,
                IsLikelyVirtual(network.Name, network.Description, network.NetworkInterfaceType),
                addresses,
                gateways,
                dns,
                ipv4.IsDhcpEnabled,
                gateways.Length > 0);
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    private LanAdapterDescriptor FindAdapter(string interfaceId) =>
        CaptureSnapshot().Adapters.FirstOrDefault(adapter => SameInterface(adapter.Id, interfaceId))
        ?? throw new InvalidOperationException("Адаптер локальной сети не найден.");

    private async Task RestoreCoreAsync(TemporaryLanAddressState state, CancellationToken cancellationToken)
    {
        var lines = new List<string>
        {
            FindAdapterScript(state.InterfaceId),
            $"Get-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress {Quote(state.Address)} -AddressFamily IPv4 -ErrorAction SilentlyContinue | Remove-NetIPAddress -Confirm:$false -ErrorAction Stop"
        };
        if (state.Baseline?.DhcpEnabled == true)
        {
            lines.Add("Set-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -Dhcp Enabled -ErrorAction Stop | Out-Null");
        }

        await _runner.RunPowerShellAsync(string.Join(Environment.NewLine, lines), cancellationToken).ConfigureAwait(false);
        File.Delete(_statePath);
        _logger.LogInformation("Temporary LAN address {Address}/{Prefix} removed", state.Address, state.PrefixLength);
    }

    private static string FindAdapterScript(string interfaceId) =>
        $"$adapter = Get-NetAdapter -IncludeHidden -ErrorAction Stop | Where-Object {{ $_.InterfaceGuid -eq {Quote("{" + interfaceId.Trim().Trim('{', '}') + "}")} }} | Select-Object -First 1" + Environment.NewLine +
        "if (-not $adapter) { throw 'PELROTRO_ADAPTER_NOT_FOUND: адаптер локальной сети не найден' }";

    private TemporaryLanAddressState? ReadState()
    {
        try
        {
            return File.Exists(_statePath)
                ? JsonSerializer.Deserialize<TemporaryLanAddressState>(File.ReadAllText(_statePath), StateJson)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Temporary LAN address state is unreadable");
            return null;
        }
    }

    private void WriteState(TemporaryLanAddressState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var temporary = _statePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, StateJson));
        File.Move(temporary, _statePath, overwrite: true);
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
