/*
 * Drives a WPF settings screen for the LAN adapters of a remote Client. It sends device commands
 * through ICommandAgentClient, polls once per second for their results, and turns the JSON
 * snapshot in each result into adapter rows, detail text, issues and a warning. A site must be
 * selected and access granted through SetAccessState before any command is sent, and revoking
 * access wipes all snapshot-derived state. Snapshot reads retry according to
 * ClientLanSnapshotRetryPolicy. After the select-adapter and configure-adapter commands, the
 * snapshot is re-read until a predicate confirms Windows shows the change. IsBusy disables the
 * five async commands while one command is in flight.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;
using PelroTro.Transport.Configuration;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace PelroTro.MasterApp.ViewModels;

public sealed class ClientLanSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Web defaults give camelCase property names. Case-insensitive matching lets ParseResponse
    /// bind the Client's JSON whatever the property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly ICommandAgentClient _commandClient;
    /// <summary>
    /// SendAndWaitAsync adds this as ownerMasterDeviceId to every ConfigureLan command. Other
    /// command types do not carry it.
    /// </summary>
    private readonly string _ownerMasterDeviceId;
    private SiteItemViewModel? _site;
    /// <summary>
    /// Holds the last snapshot passed to ApplySnapshot; it is null before the first load and after
    /// ClearSnapshotState. UseAdapterAsync refuses to run while it is null.
    /// IsSelectedAdapterInSnapshot and the detail badge treat null as "adapter not in use".
    /// </summary>
    private ClientLanSnapshotDto? _snapshot;
    private ClientLanAdapterDto? _selectedAdapter;
    private string _temporaryAddress = "";
    /// <summary>
    /// Kept as text because it is bound to an input box. Every consumer parses it and accepts only
    /// 1 to 32.
    /// </summary>
    private string _prefixLength = "24";
    private string _configuredRoute = "Данные Client ещё не загружены.";
    private string _adapterName = "Адаптер не выбран";
    private string _adapterAddresses = "Выберите адаптер из списка.";
    private string _selectedBadge = "";
    private string _selectedBadgeBrush = "#9CA3AF";
    private bool _showSystemAdapters;
    private string _recommendationSummary = "Загрузите данные Client, чтобы PelroTro предложил подходящий LAN-адаптер.";
    private string _status = "Выберите объект для настройки Client.";
    private string _statusBrush = "#9CA3AF";
    /// <summary>
    /// Mirrors snapshot.TemporaryAddressActive and gates RestoreAddressCommand. It is a plain
    /// field, so a change has to be followed by OnPropertyChanged(CanRestoreTemporaryAddress) and
    /// NotifyCommands for the UI to notice.
    /// </summary>
    private bool _temporaryAddressActive;
    private string _warning = "";
    private bool _isBusy;
    /// <summary>
    /// Changed only by SetAccessState. It is checked before sending, after every one-second poll
    /// and after each snapshot attempt, so revoking access during a long wait ends the work without
    /// repopulating the cleared screen.
    /// </summary>
    private bool _isAccessAllowed;

    public ClientLanSettingsViewModel(ICommandAgentClient commandClient, string ownerMasterDeviceId)
    {
        _commandClient = commandClient;
        _ownerMasterDeviceId = ownerMasterDeviceId;
        // CanExecute predicates are re-queried only when NotifyCommands runs. Any change to their
        // inputs (site, access, IsBusy, SelectedAdapter, _temporaryAddressActive) must therefore
        // be followed by NotifyCommands, or buttons keep a stale enabled state.
        RefreshCommand = new AsyncRelayCommand(RefreshSnapshotAsync, CanRunOnlineCommand);
        UseAdapterCommand = new AsyncRelayCommand(UseAdapterAsync, CanUseAdapter);
        ConfigureAdapterCommand = new AsyncRelayCommand(ConfigureAdapterAsync, CanRunAdapterCommand);
        RestoreAddressCommand = new AsyncRelayCommand(RestoreAddressAsync, () => CanRunOnlineCommand() && _temporaryAddressActive);
        ScanNetworkCommand = new AsyncRelayCommand(ScanNetworkAsync, CanRunAdapterCommand);
        // Has no CanExecute, so rows can be expanded and selected even while offline or busy.
        ToggleAdapterCommand = new RelayCommand<ClientLanAdapterItemViewModel?>(ToggleAdapter);
    }

    /// <summary>
    /// Raised at the end of every ApplySnapshot with the Required flag from
    /// LanAdapterSelectionPolicy. ClearSnapshotState does not raise it.
    /// </summary>
    public event Action<bool>? AdapterSelectionRequirementChanged;

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand UseAdapterCommand { get; }
    public IAsyncRelayCommand ConfigureAdapterCommand { get; }
    public IAsyncRelayCommand RestoreAddressCommand { get; }
    public IAsyncRelayCommand ScanNetworkCommand { get; }
    public IRelayCommand<ClientLanAdapterItemViewModel?> ToggleAdapterCommand { get; }

    /// <summary>
    /// Holds every adapter of the snapshot in display order. The three row collections below split
    /// the same adapters into recommended, other and system groups, and each adapter lands in
    /// exactly one of them.
    /// </summary>
    public ObservableCollection<ClientLanAdapterDto> Adapters { get; } = [];
    public ObservableCollection<ClientLanAdapterItemViewModel> RecommendedAdapters { get; } = [];
    public ObservableCollection<ClientLanAdapterItemViewModel> OtherAdapters { get; } = [];
    public ObservableCollection<ClientLanAdapterItemViewModel> SystemAdapters { get; } = [];
    public ObservableCollection<string> Issues { get; } = [];
    public ObservableCollection<string> ScanResults { get; } = [];
    public string Title => _site is null ? "Настройки Client" : $"Настройки Client: {_site.Name}";
    public string Subtitle => _site is null ? "Объект не выбран" : $"ID {_site.GatewayDisplayId} · удалённая настройка выполняется Engineer";

    public bool HasRecommendedAdapters => RecommendedAdapters.Count > 0;
    public bool HasOtherAdapters => OtherAdapters.Count > 0;
    public bool HasSystemAdapters => SystemAdapters.Count > 0;
    public bool HasIssues => Issues.Count > 0;
    public string SystemAdaptersTitle => $"Виртуальные и системные адаптеры ({SystemAdapters.Count})";
    public string RecommendationSummary
    {
        get => _recommendationSummary;
        private set => SetProperty(ref _recommendationSummary, value);
    }

    public bool ShowSystemAdapters
    {
        get => _showSystemAdapters;
        set => SetProperty(ref _showSystemAdapters, value);
    }

    /// <summary>
    /// Derived from Warning and raised by Warning's setter, because it has no field of its own.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    public string Warning
    {
        get => _warning;
        private set
        {
            if (SetProperty(ref _warning, value))
            {
                OnPropertyChanged(nameof(HasWarning));
            }
        }
    }
    /// <summary>
    /// A new selection refreshes the detail panel, the action text and the scan context, then
    /// re-evaluates commands, because Use, Configure and Scan all depend on it. Assigning the same
    /// instance again does nothing, since SetProperty compares references.
    /// </summary>
    public ClientLanAdapterDto? SelectedAdapter
    {
        get => _selectedAdapter;
        set
        {
            if (SetProperty(ref _selectedAdapter, value))
            {
                UpdateSelectedAdapterDetails();
                OnPropertyChanged(nameof(UseAdapterActionText));
                OnPropertyChanged(nameof(ScanNetworkContext));
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// Editing the address or the prefix changes the network that TryResolveScanRoute derives, so
    /// ScanNetworkContext is re-raised from both setters.
    /// </summary>
    public string TemporaryAddress
    {
        get => _temporaryAddress;
        set
        {
            if (SetProperty(ref _temporaryAddress, value))
            {
                OnPropertyChanged(nameof(ScanNetworkContext));
            }
        }
    }

    public string PrefixLength
    {
        get => _prefixLength;
        set
        {
            if (SetProperty(ref _prefixLength, value))
            {
                OnPropertyChanged(nameof(ScanNetworkContext));
            }
        }
    }

    public string ConfiguredRoute
    {
        get => _configuredRoute;
        private set => SetProperty(ref _configuredRoute, value);
    }

    public string AdapterName
    {
        get => _adapterName;
        private set => SetProperty(ref _adapterName, value);
    }

    public string AdapterAddresses
    {
        get => _adapterAddresses;
        private set => SetProperty(ref _adapterAddresses, value);
    }

    public string SelectedBadge
    {
        get => _selectedBadge;
        private set => SetProperty(ref _selectedBadge, value);
    }

    public string SelectedBadgeBrush
    {
        get => _selectedBadgeBrush;
        private set => SetProperty(ref _selectedBadgeBrush, value);
    }

    /// <summary>
    /// When the selected adapter already equals the snapshot's SelectedInterfaceId, this shows the
    /// in-use text and CanUseAdapter disables the command.
    /// </summary>
    public string UseAdapterActionText => IsSelectedAdapterInSnapshot() ? "Используется PelroTro" : "Использовать адаптер";
    public bool CanRestoreTemporaryAddress => _temporaryAddressActive;
    /// <summary>
    /// Recomputed on every read from TryResolveScanRoute. The error text is discarded here and
    /// surfaces only when a scan is actually attempted.
    /// </summary>
    public string ScanNetworkContext
    {
        get
        {
            string adapter = SelectedAdapter?.Name ?? "адаптер не выбран";
            return TryResolveScanRoute(out string route, out _)
                ? $"Адаптер: {adapter} · сеть: {route}"
                : $"Адаптер: {adapter} · сеть для сканирования не определена";
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }
    public string StatusBrush
    {
        get => _statusBrush;
        private set => SetProperty(ref _statusBrush, value);
    }

    /// <summary>
    /// Each change re-evaluates all command predicates, because CanRunOnlineCommand requires IsBusy
    /// to be false.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// The gateway comparison is case-insensitive and treats null against null as equal. For the
    /// same gateway, only the reference is replaced, which picks up a new name or online state
    /// without discarding loaded data. A different gateway clears everything, so adapters of the
    /// previous Client never stay visible.
    /// </summary>
    public void SelectSite(SiteItemViewModel? site)
    {
        if (string.Equals(_site?.GatewayId, site?.GatewayId, StringComparison.OrdinalIgnoreCase))
        {
            _site = site;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            NotifyCommands();
            return;
        }

        _site = site;
        ClearSnapshotState("Данные Client будут доступны после установки соединения.");
        SetStatus(site is null ? "Выберите объект для настройки Client." : "Сначала установите соединение с выбранным Client.", false);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        NotifyCommands();
    }

    /// <summary>
    /// Returns every snapshot-derived value to its empty default. SelectedAdapter is cleared
    /// through its property so the detail panel resets too. ConfiguredRoute gets a different text
    /// than its initial field value, to say data needs a connection.
    /// </summary>
    private void ClearSnapshotState(string recommendation)
    {
        _snapshot = null;
        Adapters.Clear();
        RecommendedAdapters.Clear();
        OtherAdapters.Clear();
        SystemAdapters.Clear();
        Issues.Clear();
        ScanResults.Clear();
        OnPropertyChanged(nameof(HasIssues));
        ShowSystemAdapters = false;
        RecommendationSummary = recommendation;
        SelectedAdapter = null;
        TemporaryAddress = "";
        PrefixLength = "24";
        ConfiguredRoute = "Данные Client недоступны без активного соединения.";
        _temporaryAddressActive = false;
        NotifyAdapterCollectionProperties();
        Warning = "";
    }

    /// <summary>
    /// Revoking access clears the screen at once. Granting access loads nothing by itself:
    /// LoadAsync or RefreshCommand has to follow.
    /// </summary>
    public void SetAccessState(bool isAllowed)
    {
        _isAccessAllowed = isAllowed;
        if (!isAllowed)
        {
            ClearSnapshotState("Установите соединение, чтобы получить сведения об адаптерах Client.");
            SetStatus("Сначала установите соединение с выбранным Client.", false);
        }

        NotifyCommands();
    }
    /// <summary>
    /// Switches site first if one is given. With access denied it only reports an error status,
    /// otherwise it runs one full snapshot refresh.
    /// </summary>
    public async Task LoadAsync(SiteItemViewModel? site = null)
    {
        if (site is not null)
        {
            SelectSite(site);
        }

        if (!_isAccessAllowed)
        {
            SetStatus("Сначала установите соединение с выбранным Client.", true);
            return;
        }

        await RefreshSnapshotAsync();
    }
    /// <summary>
    /// Online commands need access, a selected site that is online and no command in flight.
    /// Adapter commands also need a selection, and UseAdapter additionally needs that selection to
    /// differ from the adapter the Client already uses.
    /// </summary>
    private bool CanRunOnlineCommand() => _isAccessAllowed && _site?.IsOnline == true && !IsBusy;
    private bool CanRunAdapterCommand() => CanRunOnlineCommand() && SelectedAdapter is not null;
    private bool CanUseAdapter() => CanRunAdapterCommand() && !IsSelectedAdapterInSnapshot();

    /// <summary>
    /// Works like an accordion: every row is collapsed, then the clicked row takes the opposite of
    /// its previous state. Clicking an open row closes it, and clicking another row opens only that
    /// row. Either way the clicked adapter becomes SelectedAdapter.
    /// </summary>
    private void ToggleAdapter(ClientLanAdapterItemViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Captured before the loop, because the loop resets row.IsExpanded to false.
        bool expand = !row.IsExpanded;
        foreach (var adapter in EnumerateAdapterRows())
        {
            adapter.IsExpanded = false;
        }

        SelectedAdapter = row.Adapter;
        row.IsExpanded = expand;
    }

    private async Task RefreshSnapshotAsync() => await RefreshSnapshotUntilAsync();

    /// <summary>
    /// Requests GetLanSnapshot up to MaxAttempts times, each attempt with its own timeout from the
    /// policy. It returns true only when the policy stops retrying on a response that carries a
    /// snapshot and reports Success. isSnapshotReady is passed to the policy so configuration
    /// callers can keep polling until the snapshot shows their change; waitingFor only changes the
    /// status wording.
    /// </summary>
    private async Task<bool> RefreshSnapshotUntilAsync(
        Func<ClientLanSnapshotDto, bool>? isSnapshotReady = null,
        string? waitingFor = null)
    {
        if (!_isAccessAllowed)
        {
            SetStatus("Настройка выбранного Client сейчас недоступна.", true);
            return false;
        }

        if (_site is null)
        {
            SetStatus("Выберите объект для настройки Client.", true);
            return false;
        }

        if (!_site.IsOnline)
        {
            SetStatus("Client offline. Данные адаптеров станут доступны после появления Client на сервере.", true);
            return false;
        }

        CommandResultRequest? lastResult = null;
        ClientLanCommandResponse? lastResponse = null;
        for (int attempt = 0; attempt < ClientLanSnapshotRetryPolicy.MaxAttempts; attempt++)
        {
            string progress = attempt == 0
                ? "Запрашиваю адаптеры Client..."
                : $"Client отвечает с задержкой. Повторяю запрос ({attempt + 1}/{ClientLanSnapshotRetryPolicy.MaxAttempts})...";
            // Timeout errors are suppressed here so one slow attempt does not overwrite the
            // status; this loop reports the outcome itself.
            lastResult = await SendAndWaitAsync(
                DeviceCommandType.GetLanSnapshot,
                null,
                progress,
                ClientLanSnapshotRetryPolicy.GetTimeoutSeconds(attempt),
                scanProgress: false,
                showTimeoutError: false);
            // Access may have been revoked during the await. ClearSnapshotState has then already
            // reset the screen, and applying a late response would fill it again.
            if (!_isAccessAllowed)
            {
                return false;
            }

            // A null result (timeout, exception or lost access) gives a null response, and
            // ShouldRetry decides whether that warrants another attempt.
            lastResponse = lastResult is null ? null : ParseResponse(lastResult);
            bool retry = ClientLanSnapshotRetryPolicy.ShouldRetry(
                lastResult,
                lastResponse,
                isSnapshotReady);
            if (!retry)
            {
                // A stopping response with a snapshot is applied even when Success is false, so
                // the user still sees the adapter list next to the Client's error message.
                if (lastResponse?.Snapshot is not null)
                {
                    ApplySnapshot(lastResponse.Snapshot);
                    SetStatus(lastResponse.Message, !lastResponse.Success);
                    return lastResponse.Success;
                }

                // Without a snapshot, the raw result message is mapped to user-facing text by
                // FormatCommandFailure.
                SetStatus(FormatCommandFailure(lastResult!.Message), true);
                return false;
            }

            // There is no pause after the last attempt. The pause grows by 500 ms per attempt: 750
            // ms after the first, 1250 ms after the second, 1750 ms after the third.
            if (attempt + 1 < ClientLanSnapshotRetryPolicy.MaxAttempts)
            {
                SetStatus(
                    string.IsNullOrWhiteSpace(waitingFor)
                        ? "Ответ Client пока не содержит актуальный список адаптеров. Повторяю автоматически..."
                        : $"Client применяет {waitingFor}. Проверяю результат повторно...",
                    false);
                await Task.Delay(750 + (attempt * 500));
            }
        }

        // Once attempts run out, the last snapshot is still shown so the screen reflects the
        // Client's real state. The method returns false and the status says the expected change
        // did not appear.
        if (lastResponse?.Snapshot is not null)
        {
            ApplySnapshot(lastResponse.Snapshot);
            SetStatus(
                string.IsNullOrWhiteSpace(waitingFor)
                    ? "Client ответил, но Windows не вернула актуальный список сетевых адаптеров после повторной проверки."
                    : $"Client подтвердил команду, но Windows ещё не отобразила {waitingFor}.",
                true);
            return false;
        }

        SetStatus(
            lastResult is null
                ? "Client не передал данные адаптеров после трёх автоматических запросов. Проверьте его соединение с сервером."
                : FormatCommandFailure(lastResult.Message),
            true);
        return false;
    }
    /// <summary>
    /// Changes only the adapter: the published route is copied from the current snapshot and
    /// applyTemporaryAddress is false. The command waits up to 30 seconds, then
    /// HandleConfigurationResultAsync confirms success once the snapshot's SelectedInterfaceId
    /// equals the chosen adapter's Id.
    /// </summary>
    private async Task UseAdapterAsync()
    {
        ClientLanAdapterDto? adapter = SelectedAdapter;
        if (_site is null || _snapshot is null || adapter is null) { SetStatus("Выберите LAN-адаптер Client.", true); return; }
        const int attempts = 30;
        // If the stored route does not normalize, nothing is sent and the user is asked to
        // refresh.
        if (!PublishedRouteInput.TryNormalize(_snapshot.PublishedRoute, out string? currentRoute, out string? error)) { SetStatus("Текущая конфигурация Client повреждена. Обновите данные и повторите попытку.", true); return; }
        CommandResultRequest? result = await SendAndWaitAsync(
            DeviceCommandType.ConfigureLan,
            new Dictionary<string, string>
            {
                ["publishedSubnet"] = currentRoute!,
                ["publishedSubnets"] = currentRoute!,
                ["lanInterfaceId"] = adapter.Id,
                ["applyTemporaryAddress"] = bool.FalseString,
                ["lanConfigurationAction"] = "select-adapter",
            },
            $"Устанавливаю адаптер «{adapter.Name}» на Client...", attempts, showTimeoutError: true);
        await HandleConfigurationResultAsync(result, $"LAN-адаптер «{adapter.Name}» установлен для Client.", snapshot => string.Equals(snapshot.SelectedInterfaceId, adapter.Id, StringComparison.OrdinalIgnoreCase), $"выбор адаптера «{adapter.Name}»");
    }

    private async Task ConfigureAdapterAsync()
    {
        ClientLanAdapterDto? adapter = SelectedAdapter;
        if (_site is null || adapter is null)
        { SetStatus("Сначала выберите LAN-адаптер Client.", true); return; }
        if (!IPAddress.TryParse(TemporaryAddress.Trim(), out IPAddress? address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
        { SetStatus("Укажите свободный IPv4 для Client, например 192.168.117.55.", true); return; }
        if (!int.TryParse(PrefixLength, out int prefix) || prefix is < 1 or > 32)
        { SetStatus("Маска IPv4 должна быть от 1 до 32.", true); return; }
        if (!PublishedRouteInput.TryNormalize($"{address}/{prefix}", out string? publishedRoute, out string? error)) { SetStatus($"Не удалось определить сеть по адресу Client: {error}", true); return; }
        // When the adapter needs internet-disruption confirmation, the dialog uses warning wording
        // and icon. The same flag is sent as allowInternetAdapterModification.
        bool internetDependent = adapter.RequiresInternetDisruptionConfirmation;
        // The default button is No, so pressing Enter does not apply the change.
        MessageBoxResult confirmation = MessageBox.Show(
            internetDependent
                ? $"Адаптер «{adapter.DisplayName}» содержит основной шлюз и используется Client для доступа в интернет.\n\n" +
                  $"PelroTro временно добавит адрес {address}/{prefix}. Windows может кратковременно переключить сетевой режим, " +
                  "из-за чего интернет и текущая сессия могут прерваться. После сессии Client восстановит исходные DHCP, DNS, метрику и маршруты.\n\nВы уверены, что хотите изменить именно этот адаптер?"
                : $"На Client будет выбран адаптер «{adapter.DisplayName}» и временно добавлен адрес {address}/{prefix}.\n\n" +
                  "Перед изменением PelroTro сохранит исходную конфигурацию адаптера и полностью восстановит её после сессии. Продолжить?",
            internetDependent ? "Риск потери интернета на Client" : "Настроить LAN Client",
            MessageBoxButton.YesNo,
            internetDependent ? MessageBoxImage.Warning : MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Uses the default 30-second timeout of SendAndWaitAsync.
        CommandResultRequest? result = await SendAndWaitAsync(
            DeviceCommandType.ConfigureLan,
            new Dictionary<string, string>
            {
                ["publishedSubnet"] = publishedRoute!,
                ["publishedSubnets"] = publishedRoute!,
                ["lanInterfaceId"] = adapter.Id,
                ["temporaryAddress"] = address.ToString(),
                ["temporaryPrefixLength"] = prefix.ToString(),
                ["applyTemporaryAddress"] = bool.TrueString,
                ["allowInternetAdapterModification"] = internetDependent.ToString(),
                ["lanConfigurationAction"] = "configure-adapter",
            },
            $"Добавляю {address}/{prefix} на «{adapter.Name}»...", showTimeoutError: true);
        await HandleConfigurationResultAsync(result,
            $"Windows подтвердил адрес {address}/{prefix} на адаптере «{adapter.Name}».",
            snapshot => snapshot.TemporaryAddressActive &&
                        string.Equals(snapshot.TemporaryAddress, address.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        snapshot.Adapters.Any(item => string.Equals(item.Id, adapter.Id, StringComparison.OrdinalIgnoreCase) &&
                            item.Ipv4Addresses.Any(value => string.Equals(value, $"{address}/{prefix}", StringComparison.OrdinalIgnoreCase))),
            $"адрес {address}/{prefix}");
    }

    /// <summary>
    /// Asks for confirmation, then sends RestoreLanAddress with a 30-second timeout and a timeout
    /// error. Unlike the configuration commands, there is no follow-up polling: the snapshot is
    /// refreshed only if the response carries one.
    /// </summary>
    private async Task RestoreAddressAsync()
    {
        var confirmation = MessageBox.Show(
            "Удалить дополнительный IP PelroTro и восстановить сохранённые DHCP, DNS, метрику, маршруты и исходные адреса адаптера?",
            "Восстановить адаптер Client",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await SendAndWaitAsync(
            DeviceCommandType.RestoreLanAddress,
            null,
            "Восстанавливаю исходную конфигурацию адаптера Client...",
            30,
            false,
            true);
        if (result is null)
        {
            return;
        }

        var response = ParseResponse(result);
        // The status is an error when the parsed response reports failure or the result is Failed.
        // When the message is not JSON, the raw text is passed through FormatCommandFailure.
        SetStatus(response?.Message ?? FormatCommandFailure(result.Message), response?.Success == false || result.Result == DeviceCommandResult.Failed);
        if (response?.Snapshot is not null)
        {
            ApplySnapshot(response.Snapshot);
        }
    }

    /// <summary>
    /// These checks run locally, so no command is sent for an adapter whose addresses cannot reach
    /// the target network as judged by LanRouteCompatibility.
    /// </summary>
    private async Task ScanNetworkAsync()
    {
        ClientLanAdapterDto? adapter = SelectedAdapter;
        if (adapter is null || string.IsNullOrWhiteSpace(adapter.Id))
        {
            SetStatus("Сначала выберите LAN-адаптер, к которому физически подключено оборудование.", true);
            return;
        }

        if (!TryResolveScanRoute(out string route, out string error))
        {
            SetStatus(error, true);
            return;
        }

        if (!LanRouteCompatibility.CanReach(adapter.Ipv4Addresses, route))
        {
            string addresses = adapter.Ipv4Addresses.Count == 0
                ? "IPv4-адресов нет"
                : string.Join(", ", adapter.Ipv4Addresses);
            SetStatus(
                $"Сканирование не запущено: адаптер «{adapter.Name}» имеет {addresses} и не подключён к сети {route}. " +
                "Выберите другой адаптер или сначала добавьте дополнительный IP Client.",
                true);
            return;
        }

        // The placeholder line is replaced once a parsed response arrives.
        ScanResults.Clear();
        ScanResults.Add("Идёт проверка адресов. Для сети /24 это может занять до двух минут...");
        // Allows 120 seconds and turns on progress updates every ten seconds in SendAndWaitAsync.
        var result = await SendAndWaitAsync(
            DeviceCommandType.ScanLanNetwork,
            new Dictionary<string, string>
            {
                ["lanInterfaceId"] = adapter.Id,
                ["publishedSubnet"] = route,
            },
            "Client начал сканирование выбранной сети...",
            timeoutSeconds: 120,
            scanProgress: true,
            showTimeoutError: true);
        if (result is null)
        {
            return;
        }

        var response = ParseResponse(result);
        if (response is null)
        {
            SetStatus(FormatCommandFailure(result.Message), true);
            return;
        }

        // Lists only hosts that replied, as "address · N мс". A missing ScanReplies list counts as
        // empty.
        string[] replies = (response.ScanReplies ?? [])
            .Where(item => item.Responded)
            .Select(item => $"{item.Address} · {item.RoundtripTimeMs} мс")
            .ToArray();
        ScanResults.Clear();
        // With no replies, a single hint line is shown instead of an empty list.
        foreach (string reply in replies.Length == 0
                     ? ["Ответов ICMP не получено. Устройство может блокировать ping — попробуйте известный IP или подключение приложением."]
                     : replies)
        {
            ScanResults.Add(reply);
        }

        // The error flag comes only from response.Success and does not depend on whether any host
        // replied.
        SetStatus(
            replies.Length == 0
                ? "Сканирование завершено без ICMP-ответов. Проверьте адаптер, адрес Client и кабель."
                : $"Сканирование завершено. Найдено отвечающих узлов: {replies.Length}.",
            !response.Success);
    }

    /// <summary>
    /// The result must be Succeeded. If the snapshot embedded in the command's own response already
    /// satisfies the predicate, it is applied without another round trip. Otherwise
    /// RefreshSnapshotUntilAsync polls and sets its own status on failure. The success message is
    /// set again after a successful poll because the refresh overwrites Status.
    /// </summary>
    private async Task HandleConfigurationResultAsync(CommandResultRequest? result, string successMessage, Func<ClientLanSnapshotDto, bool> isSnapshotReady, string waitingFor)
    {
        if (result is null) return;
        bool failed = result.Result != DeviceCommandResult.Succeeded;
        SetStatus(failed ? FormatCommandFailure(result.Message) : successMessage, failed);
        if (failed) return;

        ClientLanSnapshotDto? commandSnapshot = ParseResponse(result)?.Snapshot;
        if (commandSnapshot is not null && isSnapshotReady(commandSnapshot))
        {
            ApplySnapshot(commandSnapshot);
            SetStatus(successMessage, false);
            return;
        }

        if (await RefreshSnapshotUntilAsync(isSnapshotReady, waitingFor))
        {
            SetStatus(successMessage, false);
        }
    }

    /// <summary>
    /// Rebuilds every adapter row, the selection, the temporary-address fields, issues and the
    /// warning from one snapshot. The id of the expanded row is captured before the collections are
    /// cleared, so that row stays open after the rebuild.
    /// </summary>
    private void ApplySnapshot(ClientLanSnapshotDto snapshot)
    {
        string? expandedAdapterId = EnumerateAdapterRows()
            .FirstOrDefault(item => item.IsExpanded)?.Adapter.Id;
        _snapshot = snapshot;
        string selectedId = snapshot.SelectedInterfaceId;
        var decision = AutomaticLanConfigurationSelector.Select(snapshot, selectedId);

        Adapters.Clear();
        RecommendedAdapters.Clear();
        OtherAdapters.Clear();
        SystemAdapters.Clear();
        // Adapters whose Status is "Up" come first, then each group is sorted by InterfaceIndex.
        // For example, Up/12, Down/3 and Up/5 are shown as 5, 12, 3.
        foreach (var adapter in snapshot.Adapters
            .OrderByDescending(item => item.Status.Equals("Up", StringComparison.OrdinalIgnoreCase))
            .ThenBy(item => item.InterfaceIndex))
        {
            Adapters.Add(adapter);
            bool selected = string.Equals(adapter.Id, selectedId, StringComparison.OrdinalIgnoreCase);
            bool recommended = string.Equals(adapter.Id, decision?.InterfaceId, StringComparison.OrdinalIgnoreCase);
            bool system = IsSystemAdapter(adapter);
            // Text precedence is: recommended, then in use, then system, then connected, and
            // otherwise disconnected.
            string recommendation = recommended
                ? $"PelroTro рекомендует этот адаптер: {decision!.Reason}."
                : selected
                    ? "Этот адаптер сейчас используется PelroTro."
                    : system
                        ? "Системный или виртуальный интерфейс. Используйте его только если точно знаете назначение."
                        : adapter.Status.Equals("Up", StringComparison.OrdinalIgnoreCase)
                            ? "Адаптер доступен для ручного выбора."
                            : "Адаптер сейчас не подключён.";
            var row = new ClientLanAdapterItemViewModel(
                adapter,
                recommended,
                recommendation,
                selected,
                system,
                snapshot.TemporaryAddressActive,
                snapshot.TemporaryAddress,
                snapshot.TemporaryPrefixLength)
            {
                IsExpanded = string.Equals(adapter.Id, expandedAdapterId, StringComparison.OrdinalIgnoreCase),
            };
            // Recommendation beats the system test, so a virtual adapter chosen by the selector
            // appears in the recommended group.
            if (recommended)
            {
                RecommendedAdapters.Add(row);
            }
            else if (system)
            {
                SystemAdapters.Add(row);
            }
            else
            {
                OtherAdapters.Add(row);
            }
        }

        // Selection falls back in order: the Client's current interface, then the first
        // recommended row, then the first other row, then the first system row. It is null only
        // when the snapshot has no adapters.
        SelectedAdapter = Adapters.FirstOrDefault(item => string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? RecommendedAdapters.FirstOrDefault()?.Adapter
            ?? OtherAdapters.FirstOrDefault()?.Adapter
            ?? SystemAdapters.FirstOrDefault()?.Adapter;
        // Overwrites whatever the user typed with the snapshot's address and prefix.
        TemporaryAddress = snapshot.TemporaryAddress;
        PrefixLength = snapshot.TemporaryPrefixLength.ToString();
        _temporaryAddressActive = snapshot.TemporaryAddressActive;
        bool temporaryConfirmed = IsTemporaryAddressConfirmed(snapshot);
        ConfiguredRoute = snapshot.TemporaryAddressActive
            ? temporaryConfirmed
                ? $"Подтверждено Windows: {snapshot.TemporaryAddress}/{snapshot.TemporaryPrefixLength}"
                : $"Ожидает подтверждения Windows: {snapshot.TemporaryAddress}/{snapshot.TemporaryPrefixLength}"
            : "Дополнительный адрес PelroTro не назначен.";
        RecommendationSummary = decision is null
            ? "Однозначно подходящий физический LAN-адаптер не найден. Выберите интерфейс, к которому подключено оборудование."
            : $"Рекомендуется «{RecommendedAdapters.First().Name}»: {decision.Reason}.";
        // The system group opens automatically when it holds the adapter in use or the expanded
        // row, so neither is hidden inside a collapsed group.
        ShowSystemAdapters = SystemAdapters.Any(item => item.IsSelectedByPelroTro || item.IsExpanded);
        NotifyAdapterCollectionProperties();

        Issues.Clear();
        foreach (var issue in snapshot.Issues)
        {
            Issues.Add($"[{issue.Severity}] {issue.Message}");
        }

        OnPropertyChanged(nameof(HasIssues));
        // Warning priority is the selection-policy message when selection is required, otherwise
        // the first overlapping-subnet or ambiguous-route issue, otherwise empty.
        var selectionRequirement = LanAdapterSelectionPolicy.Evaluate(snapshot);
        Warning = selectionRequirement.Required
            ? selectionRequirement.Message
            : snapshot.Issues.FirstOrDefault(issue =>
                issue.Code is "LAN_OVERLAPPING_SUBNET" or "LAN_ROUTE_AMBIGUOUS")?.Message ?? "";
        AdapterSelectionRequirementChanged?.Invoke(selectionRequirement.Required);
        UpdateSelectedAdapterDetails();
        OnPropertyChanged(nameof(CanRestoreTemporaryAddress));
        OnPropertyChanged(nameof(ScanNetworkContext));
        OnPropertyChanged(nameof(UseAdapterActionText));
        NotifyCommands();
    }

    /// <summary>
    /// The badge marks the adapter as in use only when the snapshot's SelectedInterfaceId matches
    /// it. Before any snapshot is loaded it always shows "not selected".
    /// </summary>
    private void UpdateSelectedAdapterDetails()
    {
        ClientLanAdapterDto? adapter = SelectedAdapter;
        if (adapter is null)
        {
            AdapterName = "Адаптер не выбран";
            AdapterAddresses = "Выберите адаптер из списка выше.";
            SelectedBadge = "";
            SelectedBadgeBrush = "#9CA3AF";
            return;
        }

        AdapterName = adapter.DisplayName;
        AdapterAddresses = $"Состояние: {adapter.Status} · IPv4 сейчас: {(adapter.Ipv4Addresses.Count == 0 ? "нет" : string.Join(", ", adapter.Ipv4Addresses))}";
        bool selected = _snapshot is not null && string.Equals(_snapshot.SelectedInterfaceId, adapter.Id, StringComparison.OrdinalIgnoreCase);
        SelectedBadge = selected ? "ИСПОЛЬЗУЕТСЯ PELROTRO" : "НЕ ВЫБРАН";
        SelectedBadgeBrush = selected ? "#22C55E" : "#9CA3AF";
    }

    private bool IsSelectedAdapterInSnapshot() =>
        SelectedAdapter is not null && _snapshot is not null &&
        string.Equals(SelectedAdapter.Id, _snapshot.SelectedInterfaceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Confirmed means the snapshot's selected interface itself lists "address/prefix". The same
    /// address on a different adapter does not count.
    /// </summary>
    private static bool IsTemporaryAddressConfirmed(ClientLanSnapshotDto snapshot) =>
        snapshot.TemporaryAddressActive &&
        !string.IsNullOrWhiteSpace(snapshot.TemporaryAddress) &&
        snapshot.Adapters.Any(adapter =>
            string.Equals(adapter.Id, snapshot.SelectedInterfaceId, StringComparison.OrdinalIgnoreCase) &&
            adapter.Ipv4Addresses.Any(value => string.Equals(
                value,
                $"{snapshot.TemporaryAddress}/{snapshot.TemporaryPrefixLength}",
                StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Yields rows in the order recommended, other, then system. ToggleAdapter and the expansion
    /// lookup in ApplySnapshot both search all three groups this way.
    /// </summary>
    private IEnumerable<ClientLanAdapterItemViewModel> EnumerateAdapterRows() =>
        RecommendedAdapters.Concat(OtherAdapters).Concat(SystemAdapters);

    private void NotifyAdapterCollectionProperties()
    {
        OnPropertyChanged(nameof(HasRecommendedAdapters));
        OnPropertyChanged(nameof(HasOtherAdapters));
        OnPropertyChanged(nameof(HasSystemAdapters));
        OnPropertyChanged(nameof(SystemAdaptersTitle));
    }

    /// <summary>
    /// The Client's IsLikelyVirtual flag decides first. Otherwise the name, description and type
    /// are joined and searched case-insensitively for the markers; for example, a description
    /// containing "VMware" marks the adapter as system.
    /// </summary>
    private static bool IsSystemAdapter(ClientLanAdapterDto adapter)
    {
        if (adapter.IsLikelyVirtual)
        {
            return true;
        }

        string identity = $"{adapter.Name} {adapter.Description} {adapter.Type}";
        return new[]
        {
            "Loopback", "Tunnel", "Hyper-V", "VirtualBox", "VMware", "Wintun", "WireGuard",
            "TAP-Windows", "VPN", "Bluetooth", "Wi-Fi Direct", "Pseudo-Interface"
        }.Any(marker => identity.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sources are tried in order: the typed temporary address (validated, with an error on bad
    /// input), then the snapshot's published route, then the first usable address of the selected
    /// adapter. A typed but invalid address returns its error without falling back to the later
    /// sources.
    /// </summary>
    private bool TryResolveScanRoute(out string route, out string error)
    {
        route = "";
        error = "";
        if (!string.IsNullOrWhiteSpace(TemporaryAddress))
        {
            if (!IPAddress.TryParse(TemporaryAddress.Trim(), out IPAddress? address) ||
                address.AddressFamily != AddressFamily.InterNetwork)
            {
                error = "Для сканирования указан некорректный IPv4-адрес Client.";
                return false;
            }

            if (!int.TryParse(PrefixLength, out int prefix) || prefix is < 1 or > 32)
            {
                error = "Маска IPv4 для сканирования должна быть от 1 до 32.";
                return false;
            }

            if (!PublishedRouteInput.TryNormalize($"{address}/{prefix}", out route, out error))
            {
                error = $"Не удалось определить сеть для сканирования: {error}";
                return false;
            }

            return true;
        }

        if (_snapshot is not null && PublishedRouteInput.TryNormalize(_snapshot.PublishedRoute, out route, out _))
        {
            return true;
        }

        // Loopback 127.x and link-local 169.254.x addresses are skipped when choosing the
        // adapter's own address.
        string? adapterAddress = SelectedAdapter?.Ipv4Addresses
            .FirstOrDefault(value => !value.StartsWith("127.", StringComparison.Ordinal) &&
                                     !value.StartsWith("169.254.", StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(adapterAddress) && PublishedRouteInput.TryNormalize(adapterAddress, out route, out _))
        {
            return true;
        }

        error = "Сеть для сканирования не определена. Сначала выберите адаптер и добавьте ему IP сети оборудования.";
        return false;
    }
    /// <summary>
    /// Enqueues the command, then checks all results once per second, up to timeoutSeconds times.
    /// It returns the most recent terminal result with this command's id; non-terminal results keep
    /// it waiting. It returns null on timeout, exception or lost access, setting a status in every
    /// case except lost access. IsBusy is cleared in finally on every path.
    /// </summary>
    private async Task<CommandResultRequest?> SendAndWaitAsync(DeviceCommandType type, IReadOnlyDictionary<string, string>? arguments, string progress, int timeoutSeconds = 30, bool scanProgress = false, bool showTimeoutError = true)
    {
        if (!_isAccessAllowed) { SetStatus("Настройка выбранного Client сейчас недоступна.", true); return null; }
        if (_site is null) { SetStatus("Объект не выбран.", true); return null; }
        IsBusy = true;
        SetStatus(progress, false);
        try
        {
            // ConfigureLan arguments are copied into a case-insensitive dictionary before the
            // owner id and session scope are added, so the caller's dictionary is left unchanged.
            if (type == DeviceCommandType.ConfigureLan)
            {
                var commandArguments = arguments is null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(arguments, StringComparer.OrdinalIgnoreCase);
                commandArguments["ownerMasterDeviceId"] = _ownerMasterDeviceId;
                commandArguments["configurationScope"] = "session";
                arguments = commandArguments;
            }

            // The command id is a new GUID in "N" format (32 hex digits, no hyphens), sent to the
            // site's gateway.
            var command = new DeviceCommandDto(Guid.NewGuid().ToString("N"), _site.GatewayId,
                type, DateTimeOffset.UtcNow, arguments);
            await _commandClient.EnqueueAsync(command);
            for (int attempt = 0; attempt < timeoutSeconds; attempt++)
            {
                await Task.Delay(1000);
                if (!_isAccessAllowed)
                {
                    return null;
                }

                var result = (await _commandClient.GetResultsAsync()).Where(item => item.CommandId == command.CommandId)
                    .OrderByDescending(item => item.CompletedAtUtc).FirstOrDefault(item => DeviceCommandResultPolicy.IsTerminal(item.Result));
                if (result is not null) return result;
                // Updates the status every tenth second of a scan, for example at 10, 20 and 30
                // seconds.
                if (scanProgress && (attempt + 1) % 10 == 0)
                {
                    SetStatus($"Client сканирует сеть: прошло {attempt + 1} сек.", false);
                }
            }

            if (showTimeoutError)
            {
                SetStatus(scanProgress
                    ? "Client не завершил сканирование за 120 секунд. Проверьте адаптер и попробуйте точечный IP (/32)."
                    : $"Client не ответил за {timeoutSeconds} секунд. Убедитесь, что Client online и имеет ту же версию.", true);
            }

            return null;
        }
        catch (Exception ex) { SetStatus("Команда Client не выполнена: " + ex.Message, true); return null; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns null when the message is not valid JSON, because some results carry plain text
    /// instead of a response object.
    /// </summary>
    private static ClientLanCommandResponse? ParseResponse(CommandResultRequest result)
    {
        try
        {
            return JsonSerializer.Deserialize<ClientLanCommandResponse>(result.Message, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps known failure markers to user-facing text. Checks run in order and the first match
    /// wins, so "stage=lan.configure.select" is caught before the broader "stage=lan.configure".
    /// Unmatched messages pass through unchanged.
    /// </summary>
    private static string FormatCommandFailure(string message)
    {
        if (message.Contains("stage=lan.scan.source", StringComparison.OrdinalIgnoreCase))
        {
            return "На выбранном адаптере нет IPv4-адреса для указанной сети. Выберите другой адаптер или добавьте дополнительный IP Client.";
        }

        if (message.Contains("adapter is not connected", StringComparison.OrdinalIgnoreCase))
        {
            return "Выбранный LAN-адаптер отключён. Подключите кабель или выберите другой адаптер.";
        }

        if (message.Contains("limited to 254", StringComparison.OrdinalIgnoreCase))
        {
            return "Автоматическое сканирование ограничено сетью /24. Укажите меньшую сеть или точный IP с /32.";
        }

        if (message.Contains("Selected LAN adapter was not found", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("stage=lan.configure.select", StringComparison.OrdinalIgnoreCase))
        {
            return "Выбранный LAN-адаптер больше не найден или отключён. Обновите данные и выберите подключённый адаптер.";
        }

        if (message.Contains("already assigned to another adapter", StringComparison.OrdinalIgnoreCase))
        {
            return "Этот IP уже назначен другому адаптеру Client. Укажите другой свободный адрес.";
        }

        if (message.Contains("stage=lan.configure", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("PowerShell", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows не применила дополнительный IP. Проверьте подключение адаптера, свободный адрес и права администратора Client.";
        }

        return message;
    }

    /// <summary>
    /// Errors use their own brush; every other status uses the same brush as the initial state.
    /// </summary>
    private void SetStatus(string message, bool error) { Status = message; StatusBrush = error ? "#EF4444" : "#9CA3AF"; }
    /// <summary>
    /// ToggleAdapterCommand is not included because it has no CanExecute predicate.
    /// </summary>
    private void NotifyCommands() { RefreshCommand.NotifyCanExecuteChanged(); UseAdapterCommand.NotifyCanExecuteChanged(); ConfigureAdapterCommand.NotifyCanExecuteChanged(); RestoreAddressCommand.NotifyCanExecuteChanged(); ScanNetworkCommand.NotifyCanExecuteChanged(); }
}
