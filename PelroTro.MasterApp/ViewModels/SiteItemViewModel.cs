/*
 * Turns one site status DTO into a bindable item for the connection list, copying each field once
 * and replacing null strings and lists with empty ones. The second constructor adds saved profile
 * data on top: local name, favorite flag, last open and connect times, and whether the gateway is
 * this machine. Only the name, favorite and those two times can change later and raise
 * notifications. Other values are fixed or derived on each read, so a newer status needs a new
 * instance. Version compatibility and update eligibility are worked out once against the running
 * build.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelroTro.Core.Versioning;
using PelroTro.Protocol.Control;
using PelroTro.Transport.Updates;

namespace PelroTro.MasterApp.ViewModels;

public sealed class SiteItemViewModel : ObservableObject
{
    private string _displayName;
    private bool _isFavorite;
    private DateTimeOffset? _lastOpenedAtUtc;
    private DateTimeOffset? _lastConnectedAtUtc;

    public SiteItemViewModel(SiteStatusDto dto)
    {
        _displayName = string.Empty;
        Id = dto.SiteId;
        GatewayId = dto.GatewayId;
        GatewayDisplayId = dto.DisplayId;
        ServerName = dto.ObjectName;
        // Blank CIDRs are dropped and duplicates are removed ignoring case, keeping the order in
        // which they first appear.
        PublishedRoutes = [.. dto.PublishedRoutes.Select(route => route.Cidr).Where(route => !string.IsNullOrWhiteSpace(route)).Distinct(StringComparer.OrdinalIgnoreCase)];
        // Read from the unfiltered route list. It is empty when there are no routes or the first
        // route's CIDR is null.
        PublishedSubnet = dto.PublishedRoutes.FirstOrDefault()?.Cidr ?? string.Empty;
        // A null service list becomes an empty one.
        PublishedServices = [.. (dto.PublishedServices ?? []).Select(service => new PublishedServiceItemViewModel(service))];
        IsOnline = dto.IsOnline;
        LastSeenUtc = dto.LastSeenUtc;
        LanStatus = dto.LanStatus;
        LanProbeTarget = dto.LanProbeTarget ?? string.Empty;
        LanProbeLatencyMs = dto.LanProbeLatencyMs;
        LanProbeCheckedAtUtc = dto.LanProbeCheckedAtUtc;
        LanProbeError = dto.LanProbeError ?? string.Empty;
        TransportStatus = dto.TransportStatus;
        NetworkStatus = dto.NetworkStatus;
        NetworkErrorCode = dto.NetworkErrorCode ?? string.Empty;
        NetworkErrorStage = dto.NetworkErrorStage ?? string.Empty;
        NetworkErrorMessage = dto.NetworkErrorMessage ?? string.Empty;
        NetworkErrorDetails = dto.NetworkErrorDetails ?? string.Empty;
        NetworkErrorAtUtc = dto.NetworkErrorAtUtc;
        NetworkFallbackActive = dto.NetworkFallbackActive;
        NetworkRequiresRestart = dto.NetworkRequiresRestart;
        NetworkRequiresReboot = dto.NetworkRequiresReboot;
        LanAdapterCount = dto.LanAdapterCount;
        LanMatchingAdapterCount = dto.LanMatchingAdapterCount;
        LanAdapterSelectionRequired = dto.LanAdapterSelectionRequired;
        LanAdapterWarning = dto.LanAdapterWarning ?? string.Empty;
        SelectedLanInterfaceId = dto.SelectedLanInterfaceId ?? string.Empty;
        AgentVersion = dto.AgentVersion;
        CurrentSessionId = dto.CurrentSessionId;
        RequiresAccessPassword = dto.RequiresAccessPassword;
        AccessPasswordSalt = dto.AccessPasswordSalt ?? string.Empty;
        AccessPasswordIterations = dto.AccessPasswordIterations;
        Capabilities = dto.Capabilities ?? Array.Empty<string>();
        IsConnectableClient = RemoteSiteConnectionPolicy.IsConnectableClient(dto);
        VersionCompatibility = PelroTro.Core.Versioning.VersionCompatibility.Evaluate(BuildVersion.Current, dto.AgentVersion, "Client");
        // Uses the online flag and whether a session exists at this moment. Later changes are not
        // reflected in this instance.
        RemoteUpdateEligibility = RemoteClientUpdatePolicy.Evaluate(BuildVersion.Current, dto.AgentVersion, dto.IsOnline, dto.CurrentSessionId.HasValue);
    }

    public SiteItemViewModel(SiteStatusDto dto, string localName, bool isFavorite, DateTimeOffset? lastOpenedAtUtc, DateTimeOffset? lastConnectedAtUtc, string thisComputerDeviceId)
        : this(dto)
    {
        // A blank saved name falls back to the server name; any other name is trimmed.
        _displayName = string.IsNullOrWhiteSpace(localName) ? ServerName : localName.Trim();
        _isFavorite = isFavorite;
        _lastOpenedAtUtc = lastOpenedAtUtc;
        _lastConnectedAtUtc = lastConnectedAtUtc;
        // Compares the gateway id with this device's id, ignoring case. The one-argument
        // constructor leaves this false.
        IsThisComputer = string.Equals(dto.GatewayId, thisComputerDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    public Guid Id { get; }

    public string GatewayId { get; }

    public string GatewayDisplayId { get; }

    public string ServerName { get; }

    public string Name
    {
        // Shows the server name whenever the stored value is blank, so setting whitespace brings
        // it back. The setter stores the value untrimmed and notifies only when it changes.
        get => string.IsNullOrWhiteSpace(_displayName) ? ServerName : _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public bool IsThisComputer { get; private set; }

    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetProperty(ref _isFavorite, value);
    }

    public DateTimeOffset? LastOpenedAtUtc
    {
        get => _lastOpenedAtUtc;
        set => SetProperty(ref _lastOpenedAtUtc, value);
    }

    public DateTimeOffset? LastConnectedAtUtc
    {
        get => _lastConnectedAtUtc;
        set => SetProperty(ref _lastConnectedAtUtc, value);
    }

    public IReadOnlyList<string> PublishedRoutes { get; }

    public string PublishedSubnet { get; }

    public IReadOnlyList<PublishedServiceItemViewModel> PublishedServices { get; }

    public bool IsOnline { get; }

    public DateTimeOffset LastSeenUtc { get; }

    public LanProbeStatus LanStatus { get; }

    public string LanProbeTarget { get; }

    public long? LanProbeLatencyMs { get; }

    public DateTimeOffset? LanProbeCheckedAtUtc { get; }

    public string LanProbeError { get; }

    public TransportMode TransportStatus { get; }

    public string NetworkStatus { get; }

    public string NetworkErrorCode { get; }

    public string NetworkErrorStage { get; }

    public string NetworkErrorMessage { get; }

    public string NetworkErrorDetails { get; }

    public DateTimeOffset? NetworkErrorAtUtc { get; }

    public bool NetworkFallbackActive { get; }

    public bool NetworkRequiresRestart { get; }

    public bool NetworkRequiresReboot { get; }

    public int LanAdapterCount { get; }

    public int LanMatchingAdapterCount { get; }

    public bool LanAdapterSelectionRequired { get; }

    public string LanAdapterWarning { get; }

    public string SelectedLanInterfaceId { get; }

    public string AgentVersion { get; }

    public Guid? CurrentSessionId { get; }

    public bool RequiresAccessPassword { get; }

    public string AccessPasswordSalt { get; }

    public int AccessPasswordIterations { get; }

    public bool HasActiveSession => CurrentSessionId.HasValue;

    public IReadOnlyList<string> Capabilities { get; }

    public bool IsConnectableClient { get; }

    public VersionCompatibilityResult VersionCompatibility { get; }

    public RemoteClientUpdateEligibility RemoteUpdateEligibility { get; }

    public bool HasVersionWarning => RemoteUpdateEligibility.HasVersionMismatch;

    /// <summary>
    /// Empty when the versions match. Otherwise it names both versions and appends the eligibility
    /// message.
    /// </summary>
    public string VersionWarningText => !RemoteUpdateEligibility.HasVersionMismatch
        ? string.Empty
        : $"Версии не совпадают: Engineer {BuildVersion.Current}, Client {AgentVersion}. {RemoteUpdateEligibility.Message}";

    public bool CanForceUpdate => RemoteUpdateEligibility.CanRequestUpdate;

    /// <summary>
    /// One of two fixed color strings, chosen by the mismatch flag.
    /// </summary>
    public string VersionWarningBrush => !RemoteUpdateEligibility.HasVersionMismatch
        ? "#9CA3AF"
        : "#F59E0B";

    /// <summary>
    /// True when the client asks for an adapter choice or has sent warning text.
    /// </summary>
    public bool HasLanAdapterWarning => LanAdapterSelectionRequired || !string.IsNullOrWhiteSpace(LanAdapterWarning);

    /// <summary>
    /// Uses the client's warning text when there is one, otherwise a generated message with the
    /// adapter count, so three adapters give "(3)".
    /// </summary>
    public string LanAdapterWarningText => string.IsNullOrWhiteSpace(LanAdapterWarning)
        ? $"На Client обнаружено несколько LAN-адаптеров ({LanAdapterCount}). Выберите адаптер и маршрут."
        : LanAdapterWarning;

    /// <summary>
    /// Only a non-blank error code counts as an issue; a message or details alone do not.
    /// </summary>
    public bool HasNetworkIssue => !string.IsNullOrWhiteSpace(NetworkErrorCode);

    /// <summary>
    /// With no issue, the title depends on NetworkStatus being exactly "Ready", a case-sensitive
    /// match. With an issue, the fallback flag picks the prefix and the error code follows after a
    /// separator.
    /// </summary>
    public string NetworkIssueTitle => !HasNetworkIssue
        ? NetworkStatus == "Ready" ? "Сетевой транспорт готов" : "Сетевой транспорт ожидает подключения"
        : (NetworkFallbackActive ? "Резервный режим" : "Ошибка сети") + " · " + NetworkErrorCode;

    public string NetworkIssueMessage => !HasNetworkIssue
        ? NetworkStatus == "Ready" ? "RawL3/WinDivert на Client готов; Wintun Engineer запущен." : "Проверка выполняется при подключении инженера."
        : NetworkErrorMessage;

    /// <summary>
    /// A reboot requirement takes precedence over a restart; with neither, the action is empty.
    /// </summary>
    public string NetworkIssueAction => NetworkRequiresReboot
        ? "Сначала перезапустите Client. Если ошибка повторится, перезагрузите компьютер."
        : NetworkRequiresRestart ? "Перезапустите Client и подключитесь повторно." : string.Empty;

    public string NetworkIssueBrush => !HasNetworkIssue
        ? NetworkStatus == "Ready" ? "#22C55E" : "#9CA3AF"
        : "#EF4444";

    public string LanStatusSummary
    {
        get
        {
            // Joins the status word, the target in parentheses when present and the latency after
            // a comma when present. A latency of 0 is still shown, since only null hides it.
            var latency = LanProbeLatencyMs.HasValue ? $", {LanProbeLatencyMs} мс" : string.Empty;
            var target = string.IsNullOrWhiteSpace(LanProbeTarget) ? string.Empty : $" ({LanProbeTarget})";

            return $"{FormatLanStatus(LanStatus)}{target}{latency}";
        }
    }

    /// <summary>
    /// This machine's own entry shows a fixed label instead of its online state.
    /// </summary>
    public string ClientStatusText => IsThisComputer
        ? "Этот компьютер"
        : $"Client: {ClientStatusValue}";

    public string ClientStatusValue => IsOnline ? "online" : "offline";

    /// <summary>
    /// Offline and the fallback arm share one color.
    /// </summary>
    public string ClientStatusBrush => ClientStatusValue switch
    {
        "online" => "#22C55E",
        "offline" => "#EAB308",
        _ => "#EAB308"
    };

    /// <summary>
    /// True for any LAN probe error text or any network issue.
    /// </summary>
    public bool HasClientError => !string.IsNullOrWhiteSpace(LanProbeError) || HasNetworkIssue;

    public string LastSeenText => $"Последняя связь UTC: {LastSeenUtc:yyyy-MM-dd HH:mm:ss}";

    public string DisplaySubtitle => IsThisComputer
        ? $"ID {GatewayDisplayId}, этот компьютер"
        : $"ID {GatewayDisplayId}";

    public string LanStatusText => $"LAN: {LanStatusSummary}";

    public string LanProbeCheckedText => LanProbeCheckedAtUtc.HasValue
        ? $"Проверка LAN UTC: {LanProbeCheckedAtUtc:yyyy-MM-dd HH:mm:ss}"
        : "Проверка LAN: нет данных";

    public string LanProbeErrorText => string.IsNullOrWhiteSpace(LanProbeError)
        ? string.Empty
        : $"Ошибка LAN: {LanProbeError}";

    public string TransportStatusText => $"Транспорт: {FormatTransportStatus(TransportStatus)}";

    /// <summary>
    /// An unknown transport means no connection; any other mode is named through
    /// FormatTransportStatus.
    /// </summary>
    public string ConnectionStatusText => TransportStatus == TransportMode.Unknown
        ? "Нет активного подключения"
        : $"Активный транспорт: {FormatTransportStatus(TransportStatus)}";

    /// <summary>
    /// Any status other than healthy or unhealthy reads as unknown.
    /// </summary>
    private static string FormatLanStatus(LanProbeStatus status)
    {
        return status switch
        {
            LanProbeStatus.Healthy => "доступна",
            LanProbeStatus.Unhealthy => "недоступна",
            _ => "неизвестно"
        };
    }

    /// <summary>
    /// Modes without their own label fall back to the enum member name.
    /// </summary>
    private static string FormatTransportStatus(TransportMode status)
    {
        return status switch
        {
            TransportMode.Unknown => "нет",
            TransportMode.Relay => "relay",
            TransportMode.P2p => "P2P",
            _ => status.ToString()
        };
    }
}

/// <summary>
/// Read-only display wrapper for one published service from the DTO.
/// </summary>
public sealed class PublishedServiceItemViewModel
{
    public PublishedServiceItemViewModel(PublishedServiceDto dto)
    {
        Name = dto.Name;
        Host = dto.Host;
        Port = dto.Port;
        Protocol = dto.Protocol;
    }

    public string Name { get; }

    public string Host { get; }

    public int Port { get; }

    public string Protocol { get; }

    /// <summary>
    /// Host and port joined with a colon, also used inside Summary.
    /// </summary>
    public string Endpoint => $"{Host}:{Port}";

    public string Summary => $"{Name} ({Protocol}) {Endpoint}";
}
