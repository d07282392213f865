/*
 * Builds display models for a client's LAN adapters, each wrapping a ClientLanAdapterDto and
 * turning it into captions, badges and colour strings for the UI. The constructor builds a key for
 * the temporary address passed in, then builds the address and network rows once, flagging rows
 * that match that key. Network rows come from normalizing each address with
 * PublishedRouteInput.TryNormalize and merging duplicates. Placeholder rows appear when nothing
 * qualifies. Only IsExpanded can change after construction and raise change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Commands;

namespace PelroTro.MasterApp.ViewModels;

public sealed class ClientLanAdapterItemViewModel : ObservableObject
{
    private bool _isExpanded;
    private readonly string[] _networks;

    public ClientLanAdapterItemViewModel(
        ClientLanAdapterDto adapter,
        bool isRecommended,
        string recommendationText,
        bool isSelectedByPelroTro,
        bool isSystem,
        bool temporaryAddressActive,
        string? temporaryAddress,
        int temporaryPrefixLength)
    {
        Adapter = adapter;
        IsRecommended = isRecommended;
        RecommendationText = recommendationText;
        IsSelectedByPelroTro = isSelectedByPelroTro;
        IsSystem = isSystem;
        var selectedKey = isSelectedByPelroTro &&
            temporaryAddressActive &&
            !string.IsNullOrWhiteSpace(temporaryAddress)
                ? $"{temporaryAddress.Trim()}/{temporaryPrefixLength}"
                : null;
        AddressItems = CreateAddressItems(adapter.Ipv4Addresses, selectedKey);
        NetworkItems = CreateNetworkItems(adapter.Ipv4Addresses, selectedKey);
        // Placeholder rows are excluded, so NetworksText shows its own message rather than the
        // placeholder's text.
        _networks = NetworkItems
            .Where(static item => !item.IsPlaceholder)
            .Select(static item => item.Text)
            .ToArray();
    }

    public ClientLanAdapterDto Adapter { get; }

    public string Name => Adapter.Name;

    public string Description =>
        !string.IsNullOrWhiteSpace(Adapter.Description)
            ? Adapter.Description
            : $"Интерфейс Windows #{Adapter.InterfaceIndex}";

    public string TypeText =>
        IsSystem
            ? "Виртуальный / системный"
            : Adapter.Type?.Contains("Wireless", StringComparison.OrdinalIgnoreCase) == true
                ? "Wi-Fi"
                : "Физический LAN";

    public string Ipv4Text =>
        Adapter.Ipv4Addresses.Count == 0
            ? "IPv4 не назначен"
            : string.Join(", ", Adapter.Ipv4Addresses);

    public IReadOnlyList<ClientLanNetworkValueItemViewModel> AddressItems { get; }

    public IReadOnlyList<ClientLanNetworkValueItemViewModel> NetworkItems { get; }

    /// <summary>
    /// For example, three addresses give the first address followed by "  +2".
    /// </summary>
    public string CompactIpv4Text => Adapter.Ipv4Addresses.Count switch
    {
        0 => "IPv4 не назначен",
        1 => Adapter.Ipv4Addresses[0],
        _ => $"{Adapter.Ipv4Addresses[0]}  +{Adapter.Ipv4Addresses.Count - 1}"
    };

    public string NetworksText => _networks.Length == 0
        ? "Сети не определены — на адаптере нет подходящих IPv4-адресов."
        : string.Join("   •   ", _networks);

    /// <summary>
    /// Only a status equal to "Up", ignoring case, counts as connected; StatusBrush uses the same
    /// test.
    /// </summary>
    public string StatusText => Adapter.Status.Equals(
        "Up",
        StringComparison.OrdinalIgnoreCase)
            ? "Подключён"
            : "Не подключён";

    public string StatusBrush => Adapter.Status.Equals(
        "Up",
        StringComparison.OrdinalIgnoreCase)
            ? "#22C55E"
            : "#9CA3AF";

    public bool IsRecommended { get; }

    public string RecommendationText { get; }

    public bool IsSelectedByPelroTro { get; }

    public bool IsSystem { get; }

    /// <summary>
    /// Priority is selected, then recommended, then system; an adapter with none of these gets an
    /// empty badge.
    /// </summary>
    public string BadgeText => IsSelectedByPelroTro
        ? "ИСПОЛЬЗУЕТСЯ"
        : IsRecommended
            ? "РЕКОМЕНДУЕТСЯ"
            : IsSystem
                ? "СИСТЕМНЫЙ"
                : "";

    /// <summary>
    /// System adapters share the grey colour with unflagged ones.
    /// </summary>
    public string BadgeBrush => IsSelectedByPelroTro
        ? "#22C55E"
        : IsRecommended
            ? "#35A7FF"
            : "#9CA3AF";

    public string TechnicalDetails
    {
        get
        {
            var gateways = Adapter.Gateways.Count == 0
                ? "нет"
                : string.Join(", ", Adapter.Gateways);
            var dns = Adapter.DnsServers.Count == 0
                ? "нет"
                : string.Join(", ", Adapter.DnsServers);
            var dhcp = Adapter.DhcpEnabled ? "включён" : "выключен";
            // This suffix marks an adapter flagged as needing confirmation before internet
            // disruption.
            var upstream = Adapter.RequiresInternetDisruptionConfirmation
                ? " · основной интернет-маршрут"
                : "";

            return $"Тип Windows: {Adapter.Type} · ifIndex {Adapter.InterfaceIndex} · DHCP: {dhcp} · шлюз: {gateways} · DNS: {dns}{upstream}";
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    private static IReadOnlyList<ClientLanNetworkValueItemViewModel> CreateAddressItems(
        IReadOnlyList<string> addresses,
        string? selectedKey)
    {
        // An empty list becomes a single placeholder row, so the UI always has something to show.
        if (addresses.Count == 0)
        {
            return [ClientLanNetworkValueItemViewModel.Placeholder("IPv4 не назначен")];
        }

        return addresses
            .Select(address => new ClientLanNetworkValueItemViewModel(
                address,
                IsPelroTroAddress(address, selectedKey)))
            .ToArray();
    }

    private static IReadOnlyList<ClientLanNetworkValueItemViewModel> CreateNetworkItems(
        IReadOnlyList<string> addresses,
        string? selectedKey)
    {
        // Keys are compared ignoring case, so networks differing only in letter case merge into
        // one row.
        var networks = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var address in addresses)
        {
            // Addresses that fail normalization are dropped silently, and the second output is
            // ignored.
            if (!PublishedRouteInput.TryNormalize(
                    address,
                    out var network,
                    out _))
            {
                continue;
            }

            var selected = IsPelroTroAddress(address, selectedKey);
            // `&&` binds tighter than `||`, so an existing true flag stays true. When two
            // addresses normalize to the same network, that network is flagged if either address
            // matched.
            networks[network] = networks.TryGetValue(network, out var existing) && existing || selected;
        }

        if (networks.Count > 0)
        {
            return networks
                .Select(item => new ClientLanNetworkValueItemViewModel(item.Key, item.Value))
                .ToArray();
        }

        return [ClientLanNetworkValueItemViewModel.Placeholder(
            "Сети не определены — на адаптере нет подходящих IPv4-адресов.")];
    }

    /// <summary>
    /// The address is trimmed here; the key was already trimmed when it was built.
    /// </summary>
    private static bool IsPelroTroAddress(string address, string? selectedKey)
    {
        return !string.IsNullOrWhiteSpace(selectedKey) &&
               string.Equals(address.Trim(), selectedKey, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// One row in an address or network list; placeholder rows carry a message instead of a value.
/// </summary>
public sealed record ClientLanNetworkValueItemViewModel(
    string Text,
    bool IsPelroTro,
    bool IsPlaceholder = false)
{
    public static ClientLanNetworkValueItemViewModel Placeholder(string text) =>
        new(text, IsPelroTro: false, IsPlaceholder: true);

    /// <summary>
    /// Only flagged rows get a tooltip; the others get an empty string.
    /// </summary>
    public string ToolTip => IsPelroTro
        ? "Установлено PelroTro для текущей рабочей сессии"
        : "";
}
