/*
 * Drives the master desktop window: the constructor takes the session, transport, routing,
 * diagnostics, update and storage services, builds the UI commands and a titled status list, and
 * starts two dispatcher timers. The 30-second timer reloads the site list only while no connection
 * is active or starting. The 1-second timer refreshes overlay diagnostics, update and transfer
 * status, connection health and telemetry. Selecting a site loads its saved connection profile
 * into the route list and the discovery-traffic toggles, and later edits to those toggles are
 * saved back. ShutdownAsync cancels any pending attempt, then holds the single-slot lifecycle gate
 * while it stops the connection and resets state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Routing;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Logging;
using PelroTro.Diagnostics.Runtime;
using PelroTro.MasterApp.Connections;
using PelroTro.Transport.Commands;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Relay;
using PelroTro.Transport.Runtime;
using PelroTro.Transport.Sessions;
using PelroTro.Transport.Updates;
using PelroTro.Windows.Clipboard;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel : ObservableObject
{
    /// <summary>
    /// Warning text shown when packets are being sent to the Client but no replies have come back
    /// yet.
    /// </summary>
    private const string NoGatewayRepliesWarning = "Пакеты уходят, но ответов от Client пока нет.";
    private readonly IControlPlaneClient _controlPlaneClient;
    private readonly ISessionManager _sessionManager;
    private readonly IRelayTransport _relayTransport;
    private readonly OverlayPacketOrchestrator _overlayOrchestrator;
    private readonly MasterOverlayPacketPump _overlayPacketPump;
    private readonly IOverlayDiagnostics _overlayDiagnostics;
    private readonly ISessionPerformanceTracker _sessionPerformanceTracker;
    private readonly ITunnelAdapter _tunnelAdapter;
    private readonly IRouteManager _routeManager;
    private readonly ICommandAgentClient _commandAgentClient;
    private readonly IClipboardService _clipboardService;
    private readonly IClientAccessPasswordStore _clientAccessPasswordStore;
    private readonly IDiagnosticsBundleService _diagnosticsBundleService;
    private readonly IDiagnosticBundleUploadQueue _diagnosticBundleUploadQueue;
    private readonly IDiagnosticTransferStatusStore _diagnosticTransferStatusStore;
    private readonly IApplicationActivityState _activityState;
    private readonly IDiagnosticEventSink _diagnostics;
    private readonly IMasterConnectionStore _connectionStore;
    private readonly IUpdatePackageService _updatePackageService;
    private readonly IUpdateStatusStore _updateStatusStore;
    private readonly IUpdateInstallerService _updateInstallerService;
    private readonly ILogger<MasterMainViewModel> _logger;
    private readonly ServerConnectionOptions _serverOptions;
    private readonly MasterOptions _masterOptions;
    private readonly LoggingOptions _loggingOptions;
    private readonly UpdateOptions _updateOptions;
    private readonly EngineerGatewayOptions _engineerGatewayOptions;
    private readonly CommandAgentOptions _commandAgentOptions;
    private readonly DeviceIdentity _identity;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the tick handlers below can set bound properties
    /// and touch collections directly.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new();
    private readonly DispatcherTimer _diagnosticsTimer = new();
    /// <summary>
    /// A semaphore with one slot serialises connection lifecycle work. ShutdownAsync holds it for
    /// the whole stop-and-reset sequence.
    /// </summary>
    private readonly SemaphoreSlim _connectionLifecycleGate = new(1, 1);
    private readonly List<string> _activeExtraRoutes = new();
    /// <summary>
    /// Token source for the connection attempt in progress. ShutdownAsync cancels it before waiting
    /// on the gate, so an attempt that watches this token is asked to stop first.
    /// </summary>
    private CancellationTokenSource? _connectionAttemptCts;
    private SiteItemViewModel? _selectedSite;
    private string _login;
    private string _sessionSummary = "Подключение не активно";
    private string _footerStatus = "Готово";
    /// <summary>
    /// Path of an update package that is ready to install. InstallUpdateCommand is enabled only
    /// while this is non-blank.
    /// </summary>
    private string? _preparedUpdatePackagePath;
    /// <summary>
    /// Default host for the ping diagnostics. The user can change it through DiagnosticTarget.
    /// </summary>
    private string _diagnosticTarget = "192.168.1.151";
    private string _diagnosticResult = "Диагностика ещё не запускалась";
    private string _gatewayConfigResult = "Настройки Client ещё не отправлялись";
    private string _overlayDiagnosticsText = "Диагностика канала ещё не обновлялась";
    private string _diagnosticsBundleResult = "Диагностический архив ещё не собирался.";
    private string _diagnosticTransferStatus = "Архивы сессий пока не ожидают отправки";
    private string _connectionPreflightSummary = "Проверка готовности ещё не выполнялась.";
    private string _sessionPerformanceSummary = "Отчёт сессии появится после подключения.";
    private string _objectSearchId = "";
    private string _selectedConnectionName = "";
    /// <summary>
    /// Gateway of the active session. CanManageClientLan compares it with the selected site's
    /// gateway.
    /// </summary>
    private string _connectedGatewayId;
    private string _currentAttemptId;
    private string _updateStatus = "Обновления ещё не проверялись";
    /// <summary>
    /// The value "нет" marks that no session is active. ShutdownAsync compares CurrentSessionId
    /// against this exact string and writes it back after stopping.
    /// </summary>
    private string _currentSessionId = "нет";
    private string _lastError = "";
    private string _clientConnectionStatus = "Проверка ещё не выполнялась";
    private string _clientConnectionDetails = "";
    /// <summary>
    /// Brush value bound by the view. It is reset to this same string whenever the selected gateway
    /// changes.
    /// </summary>
    private string _clientConnectionStatusBrush = "#9CA3AF";
    private string _lanAdapterSelectionWarningText = "Выберите LAN-адаптер Client, подключённый к сети объекта.";
    /// <summary>
    /// These start at MinValue, which is earlier than any real timestamp, so a check of "now is at
    /// or past this time" passes on the first tick.
    /// </summary>
    private DateTimeOffset _nextHealthCheckAt = DateTimeOffset.MinValue;
    private DateTimeOffset _nextControlCenterTelemetryAt = DateTimeOffset.MinValue;
    private DateTimeOffset _connectBlockedUntilUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Raw flag set by the LAN settings view model. IsLanAdapterSelectionRequired reports it only
    /// while a session is connected.
    /// </summary>
    private bool _lanAdapterSelectionRequired;
    private bool _isRefreshing;
    private bool _isFindingObject;
    private bool _isConnecting;
    private bool _isConnected;
    private bool _isCheckingUpdate;
    private bool _isUpdateAvailable;
    private bool _isCheckingConnectionHealth;
    private bool _isSendingControlCenterTelemetry;
    private int _serverHealthFailures;
    private int _serverEndedSessionCleanupScheduled;
    private bool _isCheckingClientConnection;
    private bool _isRestartingClient;
    private bool _isUpdatingClient;
    private bool _allowBroadcastTraffic;
    private bool _allowMulticastTraffic;
    /// <summary>
    /// Set while the SelectedSite setter copies a saved profile into the discovery toggles. While
    /// it is set, the toggle setters skip SaveDiscoveryTrafficPreference, so loading a profile does
    /// not write straight back to the store.
    /// </summary>
    private bool _isLoadingConnectionProfile;
    /// <summary>
    /// Starts at the enum's default value until SetConnectionFilterCommand changes it.
    /// </summary>
    private ConnectionListFilter _connectionFilter;
    /// <summary>
    /// Stores every service and reads each IOptions value once, so later reads use these snapshots.
    /// It then resolves the device identity, wires commands and the status list, and starts both
    /// timers. Finally it fires off the adapter check and the first site load without awaiting
    /// them.
    /// </summary>
    public MasterMainViewModel(
        IControlPlaneClient controlPlaneClient,
        ISessionManager sessionManager,
        IRelayTransport relayTransport,
        OverlayPacketOrchestrator overlayOrchestrator,
        MasterOverlayPacketPump overlayPacketPump,
        IOverlayDiagnostics overlayDiagnostics,
        ISessionPerformanceTracker sessionPerformanceTracker,
        ITunnelAdapter tunnelAdapter,
        IRouteManager routeManager,
        ICommandAgentClient commandAgentClient,
        IClipboardService clipboardService,
        IClientAccessPasswordStore clientAccessPasswordStore,
        IDiagnosticsBundleService diagnosticsBundleService,
        IDiagnosticBundleUploadQueue diagnosticBundleUploadQueue,
        IDiagnosticTransferStatusStore diagnosticTransferStatusStore,
        IApplicationActivityState activityState,
        IDiagnosticEventSink diagnostics,
        IMasterConnectionStore connectionStore,
        IUpdatePackageService updatePackageService,
        IUpdateStatusStore updateStatusStore,
        IUpdateInstallerService updateInstallerService,
        IDeviceIdentityProvider identityProvider,
        IOptions<ServerConnectionOptions> serverOptions,
        IOptions<MasterOptions> masterOptions,
        IOptions<LoggingOptions> loggingOptions,
        IOptions<UpdateOptions> updateOptions,
        IOptions<EngineerGatewayOptions> engineerGatewayOptions,
        IOptions<CommandAgentOptions> commandAgentOptions,
        ILogger<MasterMainViewModel> logger)
    {
        _controlPlaneClient = controlPlaneClient;
        _sessionManager = sessionManager;
        _relayTransport = relayTransport;
        _overlayOrchestrator = overlayOrchestrator;
        _overlayPacketPump = overlayPacketPump;
        _overlayDiagnostics = overlayDiagnostics;
        _sessionPerformanceTracker = sessionPerformanceTracker;
        _tunnelAdapter = tunnelAdapter;
        _routeManager = routeManager;
        _commandAgentClient = commandAgentClient;
        _clipboardService = clipboardService;
        _clientAccessPasswordStore = clientAccessPasswordStore;
        _diagnosticsBundleService = diagnosticsBundleService;
        _diagnosticBundleUploadQueue = diagnosticBundleUploadQueue;
        _diagnosticTransferStatusStore = diagnosticTransferStatusStore;
        _activityState = activityState;
        _diagnostics = diagnostics;
        _connectionStore = connectionStore;
        _updatePackageService = updatePackageService;
        _updateStatusStore = updateStatusStore;
        _updateInstallerService = updateInstallerService;
        _logger = logger;
        _serverOptions = serverOptions.Value;
        _masterOptions = masterOptions.Value;
        _loggingOptions = loggingOptions.Value;
        _updateOptions = updateOptions.Value;
        _engineerGatewayOptions = engineerGatewayOptions.Value;
        _commandAgentOptions = commandAgentOptions.Value;
        _identity = identityProvider.GetIdentity();
        // Uses the configured DisplayName unless it is null, empty or whitespace. For example, a
        // DisplayName of "  " falls back to the machine name.
        _login = string.IsNullOrWhiteSpace(_masterOptions.DisplayName) ? _identity.MachineName : _masterOptions.DisplayName;
        ClientLanSettings = new ClientLanSettingsViewModel(commandAgentClient, _identity.DeviceId);
        // Forwards the LAN settings view model's adapter-selection requirement into this view
        // model's flag and warning state.
        ClientLanSettings.AdapterSelectionRequirementChanged += required => SetLanAdapterSelectionRequired(required);
        LoginCommand = new AsyncRelayCommand(LoginAsync);
        RefreshCommand = new AsyncRelayCommand(() => LoadSitesAsync());
        // A command's CanExecute predicate is re-evaluated only when NotifyCanExecuteChanged is
        // raised for it. The SelectedSite setter raises it for each command whose predicate reads
        // the selection.
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, CanConnect);
        // Enabled both while connecting and while connected, so the same button cancels an attempt
        // or ends a session, as DisconnectButtonText reflects.
        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => _isConnected || _isConnecting);
        CopyThisComputerIdCommand = new RelayCommand(() =>
        {
            _clipboardService.SetText(ThisComputerDisplayId);
        });
        FindObjectCommand = new AsyncRelayCommand(FindObjectAsync, () => !_isFindingObject && !_isConnecting);
        OpenSiteDetailsCommand = new RelayCommand<SiteItemViewModel>(OpenSiteDetails);
        OpenClientLanSettingsCommand = new RelayCommand<SiteItemViewModel>(OpenClientLanSettings);
        SetConnectionFilterCommand = new RelayCommand<string>(SetConnectionFilter);
        ToggleSelectedFavoriteCommand = new RelayCommand(ToggleSelectedFavorite, () => SelectedSite is not null);
        SaveSelectedConnectionNameCommand = new RelayCommand(SaveSelectedConnectionName, () => SelectedSite is not null);
        PingFromMasterCommand = new AsyncRelayCommand(PingFromMasterAsync);
        PingFromGatewayCommand = new AsyncRelayCommand(QueueGatewayPingAsync, () => SelectedSite is not null);
        CheckClientConnectionCommand = new AsyncRelayCommand(CheckClientConnectionAsync, () => SelectedSite is not null && !_isCheckingClientConnection);
        RestartClientCommand = new AsyncRelayCommand(RestartClientAsync, () => SelectedSite is { IsOnline: true } && !_isRestartingClient);
        // A forced Client update needs the site to allow it, no update already running, and no
        // session that is active or starting.
        ForceUpdateClientCommand = new AsyncRelayCommand(ForceUpdateClientAsync, () => SelectedSite is { CanForceUpdate: true } && !_isUpdatingClient && !_isConnected && !_isConnecting);
        // Route editing and sending the Client configuration are tied to IsRouteSelectionEnabled,
        // so the route list is locked while a session is active or starting.
        SendGatewayConfigCommand = new AsyncRelayCommand(SendGatewayConfigAsync, () => SelectedSite is not null && IsRouteSelectionEnabled);
        AddConnectionRouteCommand = new RelayCommand(AddConnectionRoute, () => IsRouteSelectionEnabled);
        RemoveConnectionRouteCommand = new RelayCommand<ConnectionRouteItemViewModel>(RemoveConnectionRoute, _ => IsRouteSelectionEnabled);
        CollectDiagnosticsBundleCommand = new AsyncRelayCommand(CollectDiagnosticsBundleAsync);
        RunPreflightCommand = new AsyncRelayCommand(RunPreflightFromUiAsync, () => SelectedSite is not null && !_isConnecting);
        OpenLogsFolderCommand = new RelayCommand(OpenLogsFolder);
        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateAsync, () => !_isCheckingUpdate);
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync, () => !string.IsNullOrWhiteSpace(_preparedUpdatePackagePath));

        // SetStatusValue finds entries by their first-column title, so each title here must match
        // the strings used in the SelectedSite setter and elsewhere.
        Statuses = new ObservableCollection<StatusItemViewModel>
        {
            new("Сервер", "проверка"),
            new("Объект", "не выбран"),
            new("Удалённая LAN", "не выбрана"),
            new("Локальная сеть", "не проверялась"),
            new("L3-адаптер", "проверка"),
            new("Транспорт", "не запущен"),
            new("TCP flows", "0"),
            new("Пакеты", "нет данных"),
            new("Этот компьютер", ThisComputerSummary),
            new("Команды", CommandPolicyText),
            new("Журнал", _loggingOptions.EnableFileLogging ? "включён" : "выключен")
        };

        _logger.LogInformation("MasterApp started. Server={Server}; DeviceId={DeviceId}; DisplayId={DisplayId}; Name={Name}",
            ServerBaseUrl,
            _identity.DeviceId,
            _identity.DisplayId,
            Login);

        _refreshTimer.Interval = TimeSpan.FromSeconds(30);
        // Reloads sites only when idle. While a session is active or starting, the tick does
        // nothing and the current list stays in place.
        _refreshTimer.Tick += async (_, _) =>
        {
            if (!_isConnected && !_isConnecting)
            {
                await LoadSitesAsync();
            }
        };
        _refreshTimer.Start();

        _diagnosticsTimer.Interval = TimeSpan.FromSeconds(1);
        // Runs every second on the UI thread. The two asynchronous calls are not awaited, so the
        // tick returns at once and the next tick can start before they finish.
        _diagnosticsTimer.Tick += (_, _) =>
        {
            UpdateOverlayDiagnostics();
            SyncUpdateStatus();
            SyncDiagnosticTransferStatus();
            CheckConnectionHealthAsync();
            _ = SendControlCenterTelemetryAsync();
        };
        _diagnosticsTimer.Start();

        // Both initial loads are started without being awaited, so the constructor returns before
        // either completes.
        _ = RefreshTunnelAdapterStatusAsync();
        _ = LoadSitesAsync();
    }

    public ObservableCollection<SiteItemViewModel> Sites { get; } = new();

    public ObservableCollection<StatusItemViewModel> Statuses { get; }

    public ClientLanSettingsViewModel ClientLanSettings { get; }

    /// <summary>
    /// Starts with a single /24 route. Selecting a site replaces the list through
    /// ResetConnectionRoutes, using that site's published routes and saved profile.
    /// </summary>
    public ObservableCollection<ConnectionRouteItemViewModel> ConnectionRoutes { get; } = new()
    {
        new ConnectionRouteItemViewModel("192.168.1.0/24", "Основная сеть объекта")
    };

    public IAsyncRelayCommand LoginCommand { get; }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand ConnectCommand { get; }

    public IAsyncRelayCommand DisconnectCommand { get; }

    public IRelayCommand CopyThisComputerIdCommand { get; }

    public IAsyncRelayCommand FindObjectCommand { get; }

    public IRelayCommand<SiteItemViewModel?> OpenSiteDetailsCommand { get; }

    public IRelayCommand<SiteItemViewModel?> OpenClientLanSettingsCommand { get; }

    public IRelayCommand<string?> SetConnectionFilterCommand { get; }

    public IRelayCommand ToggleSelectedFavoriteCommand { get; }

    public IRelayCommand SaveSelectedConnectionNameCommand { get; }

    public IAsyncRelayCommand PingFromMasterCommand { get; }

    public IAsyncRelayCommand PingFromGatewayCommand { get; }

    public IAsyncRelayCommand CheckClientConnectionCommand { get; }

    public IAsyncRelayCommand RestartClientCommand { get; }

    public IAsyncRelayCommand ForceUpdateClientCommand { get; }

    public IAsyncRelayCommand SendGatewayConfigCommand { get; }

    public IRelayCommand AddConnectionRouteCommand { get; }

    public IRelayCommand<ConnectionRouteItemViewModel?> RemoveConnectionRouteCommand { get; }

    public IAsyncRelayCommand CollectDiagnosticsBundleCommand { get; }

    public IAsyncRelayCommand RunPreflightCommand { get; }

    public IRelayCommand OpenLogsFolderCommand { get; }

    public IAsyncRelayCommand CheckUpdateCommand { get; }

    public IAsyncRelayCommand InstallUpdateCommand { get; }

    public event Action<bool>? ObjectNavigationRequested;

    /// <summary>
    /// Cancels the pending attempt first, then waits for the gate. If the token cancels during the
    /// wait, an OperationCanceledException is thrown before the try block, so the gate is released
    /// only after it was actually acquired.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        _connectionAttemptCts?.Cancel();
        await _connectionLifecycleGate.WaitAsync(cancellationToken);
        try
        {
            // Stops if any of four signals shows a session: the connected or connecting flags, a
            // live session in the session manager, or a displayed session id. This covers cases
            // where those signals disagree.
            if (_isConnected || _isConnecting || _sessionManager.CurrentSession is not null || CurrentSessionId != "нет")
            {
                await StopConnectionCoreAsync("завершение приложения");
            }

            // These resets run whether or not a stop was needed, so the UI always ends in the
            // disconnected state.
            CurrentSessionId = "нет";
            _activityState.SetSessionActive(false);
            SetLanAdapterSelectionRequired(false);
            SetConnectionState(false, null);
            SetConnectionOperationActive(false);
        }
        finally
        {
            // Released in finally so that a failing stop does not leave later lifecycle calls
            // blocked on the gate.
            _connectionLifecycleGate.Release();
        }
    }

    public string Login
    {
        get => _login;
        set => SetProperty(ref _login, value);
    }

    public string ObjectSearchId
    {
        get => _objectSearchId;
        set => SetProperty(ref _objectSearchId, value);
    }

    public string SelectedConnectionName
    {
        get => _selectedConnectionName;
        set => SetProperty(ref _selectedConnectionName, value);
    }

    /// <summary>
    /// The four filter booleans are raised only when SetProperty reports an actual change, so
    /// re-selecting the current filter raises nothing.
    /// </summary>
    public ConnectionListFilter ConnectionFilter
    {
        get => _connectionFilter;
        private set
        {
            if (SetProperty(ref _connectionFilter, value))
            {
                OnPropertyChanged(nameof(IsOnlineFilterActive));
                OnPropertyChanged(nameof(IsOfflineFilterActive));
                OnPropertyChanged(nameof(IsAllFilterActive));
                OnPropertyChanged(nameof(IsFavoritesFilterActive));
            }
        }
    }

    public bool IsOnlineFilterActive => ConnectionFilter == ConnectionListFilter.Online;
    public bool IsOfflineFilterActive => ConnectionFilter == ConnectionListFilter.Offline;
    public bool IsAllFilterActive => ConnectionFilter == ConnectionListFilter.All;
    public bool IsFavoritesFilterActive => ConnectionFilter == ConnectionListFilter.Favorites;

    public SiteItemViewModel? SelectedSite
    {
        get => _selectedSite;
        set
        {
            // Compared before SetProperty replaces the field, and case-insensitively, so "GW-1"
            // and "gw-1" count as the same gateway. A new item for the same gateway, for example
            // after a list reload, keeps the current routes, toggles and Client status.
            var selectedGatewayChanged = !string.Equals(_selectedSite?.GatewayId, value?.GatewayId, StringComparison.OrdinalIgnoreCase);
            // SetProperty returns false when the new value equals the current one, and then none
            // of the updates below run.
            if (SetProperty(ref _selectedSite, value))
            {
                SetStatusValue("Объект", value is null ? "не выбран" : value.IsOnline ? "online" : "offline");
                SetStatusValue("Удалённая LAN", value?.LanStatusSummary ?? "не выбрана");
                // Checks the site's published subnet against local routes and shows the resulting
                // user message.
                SetStatusValue("Локальная сеть", value is null ? "не проверялась" : DiagnoseLocalRouteConflict(value.PublishedSubnet).UserMessage);
                if (value is not null && selectedGatewayChanged)
                {
                    // Suppresses saving while the toggles are loaded from the profile. The finally
                    // block clears the flag even if the store or the route reset throws.
                    _isLoadingConnectionProfile = true;
                    try
                    {
                        SelectedConnectionName = value.Name;
                        var profile = _connectionStore.FindByGatewayId(value.GatewayId);
                        ResetConnectionRoutes(value.PublishedRoutes, profile);
                        // Each toggle takes its own saved value when present, otherwise the
                        // profile's combined discovery flag. With no profile both are false, and
                        // with combined true and broadcast unset, broadcast becomes true.
                        var fallback = profile?.AllowDiscoveryTraffic == true;
                        AllowBroadcastTraffic = profile?.AllowBroadcastTraffic ?? fallback;
                        AllowMulticastTraffic = profile?.AllowMulticastTraffic ?? fallback;
                    }
                    finally
                    {
                        _isLoadingConnectionProfile = false;
                    }
                }
                else if (value is null)
                {
                    SelectedConnectionName = "";
                    AllowBroadcastTraffic = false;
                    AllowMulticastTraffic = false;
                }

                // The Client status texts and brush are reset only when the gateway actually
                // changes, so a refreshed item for the same gateway keeps the last check result.
                if (selectedGatewayChanged)
                {
                    SetLanAdapterSelectionRequired(false);
                    ClientConnectionStatus = value is null ? "Client не выбран" : "Проверка ещё не выполнялась";
                    ClientConnectionDetails = "";
                    ClientConnectionStatusBrush = "#9CA3AF";
                }

                // Runs on every change, including null, so the LAN settings panel always follows
                // the current selection.
                ClientLanSettings.SelectSite(value);
                RefreshClientLanAccess();
                // Re-evaluates every command whose CanExecute depends on SelectedSite or on the
                // connection flags.
                PingFromGatewayCommand.NotifyCanExecuteChanged();
                CheckClientConnectionCommand.NotifyCanExecuteChanged();
                RestartClientCommand.NotifyCanExecuteChanged();
                ForceUpdateClientCommand.NotifyCanExecuteChanged();
                SendGatewayConfigCommand.NotifyCanExecuteChanged();
                ToggleSelectedFavoriteCommand.NotifyCanExecuteChanged();
                SaveSelectedConnectionNameCommand.NotifyCanExecuteChanged();
                RunPreflightCommand.NotifyCanExecuteChanged();
                NotifyConnectionCommands();
                OnPropertyChanged(nameof(SelectedSiteNetworkSummary));
            }
        }
    }

    public string SessionSummary
    {
        get => _sessionSummary;
        private set => SetProperty(ref _sessionSummary, value);
    }

    public string FooterStatus
    {
        get => _footerStatus;
        private set => SetProperty(ref _footerStatus, value);
    }

    public string DiagnosticTarget
    {
        get => _diagnosticTarget;
        set => SetProperty(ref _diagnosticTarget, value);
    }

    public string DiagnosticResult
    {
        get => _diagnosticResult;
        set => SetProperty(ref _diagnosticResult, value);
    }

    public string ClientConnectionStatus
    {
        get => _clientConnectionStatus;
        private set => SetProperty(ref _clientConnectionStatus, value);
    }

    public string ClientConnectionDetails
    {
        get => _clientConnectionDetails;
        private set => SetProperty(ref _clientConnectionDetails, value);
    }

    public string ClientConnectionStatusBrush
    {
        get => _clientConnectionStatusBrush;
        private set => SetProperty(ref _clientConnectionStatusBrush, value);
    }

    /// <summary>
    /// Route editing is allowed only when no session is active or starting.
    /// </summary>
    public bool IsRouteSelectionEnabled => !_isConnected && !_isConnecting;

    public bool IsConnected => _isConnected;

    public bool HasActiveConnectionAction => _isConnected || _isConnecting;

    /// <summary>
    /// The connecting text takes precedence over the connected text when both flags are set.
    /// </summary>
    public string ConnectButtonText => _isConnecting ? "Подключение…" : _isConnected ? "Подключено" : "Подключиться";

    public string DisconnectButtonText => _isConnected ? "Отключиться" : "Отменить";

    public string ConnectActionHint =>
        SelectedSite is null ? "Сначала выберите Client."
        : _isConnecting ? "Соединение устанавливается."
        : _isConnected ? "Сессия уже активна. Для нового подключения сначала отключитесь."
        : "Создать защищённое подключение к выбранному Client.";

    /// <summary>
    /// The decision is delegated to ClientLanAccessPolicy, using the connection flag, the connected
    /// gateway and the selected gateway.
    /// </summary>
    public bool CanManageClientLan =>
        ClientLanAccessPolicy.CanManage(_isConnected, _connectedGatewayId, SelectedSite?.GatewayId);

    /// <summary>
    /// True only while connected. The raw flag alone does not show the warning.
    /// </summary>
    public bool IsLanAdapterSelectionRequired => _isConnected && _lanAdapterSelectionRequired;

    public string LanAdapterSelectionWarningText
    {
        get => _lanAdapterSelectionWarningText;
        private set => SetProperty(ref _lanAdapterSelectionWarningText, value);
    }

    /// <summary>
    /// Reads true if either kind is allowed; for example, broadcast on with multicast off reads
    /// true. Setting it writes both flags, and each flag raises its own notifications and may save
    /// separately.
    /// </summary>
    public bool AllowDiscoveryTraffic
    {
        get => AllowBroadcastTraffic || AllowMulticastTraffic;
        set
        {
            AllowBroadcastTraffic = value;
            AllowMulticastTraffic = value;
        }
    }

    public bool AllowBroadcastTraffic
    {
        get => _allowBroadcastTraffic;
        set
        {
            // Raises the change for the combined flag and the summary, then saves unless a profile
            // is being loaded.
            if (SetProperty(ref _allowBroadcastTraffic, value))
            {
                OnPropertyChanged(nameof(AllowDiscoveryTraffic));
                OnPropertyChanged(nameof(DiscoveryTrafficSummary));
                if (!_isLoadingConnectionProfile)
                {
                    SaveDiscoveryTrafficPreference();
                }
            }
        }
    }

    public bool AllowMulticastTraffic
    {
        get => _allowMulticastTraffic;
        set
        {
            // Works the same way as the broadcast flag: it notifies the combined flag and the
            // summary, and saves only outside a profile load.
            if (SetProperty(ref _allowMulticastTraffic, value))
            {
                OnPropertyChanged(nameof(AllowDiscoveryTraffic));
                OnPropertyChanged(nameof(DiscoveryTrafficSummary));
                if (!_isLoadingConnectionProfile)
                {
                    SaveDiscoveryTrafficPreference();
                }
            }
        }
    }
}
