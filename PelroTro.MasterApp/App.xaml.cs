/*
 * Starts the engineer desktop application in one of two modes. With the local-screen argument it
 * opens a standalone screen window and nothing else. Otherwise it becomes the single primary
 * instance, builds a generic host with configuration, logging and a large dependency-injection
 * graph, starts the host's background services and shows the main window resolved from that host.
 * A later launch only signals the primary and exits; the primary then brings its window forward
 * through the dispatcher. Crash handlers are installed before the host exists and reach it through
 * the nullable _host field. On exit the main view model shuts down first, then the host is stopped
 * and disposed, and the instance guard is released last.
 */
using System.Windows;
using System.Windows.Threading;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Routing;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Events;
using PelroTro.Diagnostics.Logging;
using PelroTro.Diagnostics.Network;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Privileged;
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Commands;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.PeerToPeer;
using PelroTro.Transport.Rdp;
using PelroTro.Transport.Relay;
using PelroTro.Transport.Screen;
using PelroTro.Transport.Sessions;
using PelroTro.Transport.Sftp;
using PelroTro.Transport.Updates;
using PelroTro.Windows.Clipboard;
using PelroTro.Windows.Identity;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Networking.Lan;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Power;
using PelroTro.Windows.Privileged;
using PelroTro.Windows.Rdp;
using PelroTro.Windows.Screen;
using PelroTro.Windows.Security;
using PelroTro.Windows.Sftp;
using PelroTro.Windows.Shell;
using PelroTro.MasterApp.Connections;
using PelroTro.MasterApp.ViewModels;
using PelroTro.Shared.Theming;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.MasterApp;

public partial class App : Application
{
    /// <summary>
    /// Name shared by every launch of this application. The first process to acquire it becomes the
    /// primary instance and keeps it in _singleInstance until OnExit; later launches use the same
    /// name to find and signal that process.
    /// </summary>
    private const string SingleInstanceName = @"Local\PelroTro.Engineer.SingleInstance.v1";
    /// <summary>
    /// Null until OnStartup builds the host. It stays null in local-screen mode, when another
    /// instance already runs, or when BuildHost throws, so OnExit and every crash handler check it
    /// before use.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Held by the primary instance for the whole process lifetime and disposed in OnExit only
    /// after the host has been disposed.
    /// </summary>
    private SingleInstanceApplicationGuard? _singleInstance;
    /// <summary>
    /// Stops InstallCrashHandlers from subscribing the same handlers twice, which would write and
    /// log every crash twice.
    /// </summary>
    private bool _crashHandlersInstalled;

    /// <summary>
    /// Only configures and builds the host; OnStartup starts it. The JSON file is added with
    /// optional: false, so a missing appsettings.json makes Build throw, and OnStartup then shows
    /// the startup failure.
    /// </summary>
    private static IHost BuildHost() =>
        Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((context, configuration) =>
            {
                configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            })
            .ConfigureLogging((context, logging) =>
            {
                // Removes the default builder's providers, so only the console logger and, when
                // enabled, the file logger below remain.
                logging.ClearProviders();
                logging.AddConsole();
                // Paths are bound and created here, inside logging setup, because the file logger
                // needs a directory before the service container exists. The same section is bound
                // again as RuntimePathsOptions in ConfigureServices for services that need it
                // later.
                var runtimePathOptions = RuntimePathBuilder.CreateDefaultOptions();
                context.Configuration.GetSection("RuntimePaths").Bind(runtimePathOptions);
                var runtimePaths = new RuntimePathBuilder().EnsureCreated(runtimePathOptions);
                var loggingOptions = new LoggingOptions();
                context.Configuration.GetSection("Logging").Bind(loggingOptions);
                // With file logging disabled the rest of this block is skipped, so neither the log
                // directory nor the device identity is read for logging.
                if (loggingOptions.EnableFileLogging)
                {
                    // Parsing ignores case, so "warning" yields Warning. A name that is not a
                    // LogLevel, such as "Verbose", or an empty value falls back to Information
                    // instead of failing startup.
                    var retentionLevel = Enum.TryParse<LogLevel>(loggingOptions.LogLevel, true, out var parsed)
                        ? parsed
                        : LogLevel.Information;
                    // A blank or whitespace LogDirectory uses the directory created by
                    // EnsureCreated above. A configured one goes through RuntimePathBuilder.Build
                    // with only LogDirectory set, so it is resolved the same way as the runtime
                    // paths but is not passed through EnsureCreated here.
                    var logDirectory = string.IsNullOrWhiteSpace(loggingOptions.LogDirectory)
                        ? runtimePaths.LogDirectory
                        : new RuntimePathBuilder().Build(new RuntimePathsOptions
                        {
                            LogDirectory = loggingOptions.LogDirectory
                        }).LogDirectory;
                    // Read directly rather than from the container, which does not exist yet. Only
                    // DisplayId from this identity goes into the file logger.
                    var identity = new WindowsDeviceIdentityProvider().GetIdentity();
                    logging.AddPelroTroFile(
                        "master",
                        logDirectory,
                        retentionLevel,
                        identity.DisplayId,
                        loggingOptions.RetentionDays,
                        loggingOptions.MaxFileSizeBytes,
                        loggingOptions.MaxTotalSizeBytes,
                        loggingOptions.MaintenanceIntervalMinutes);
                }
            })
            .ConfigureServices((context, services) =>
            {
                // Each options type binds one configuration section by name. A section missing
                // from the file binds nothing, so that type keeps its default property values
                // instead of causing an error.
                services.Configure<ServerConnectionOptions>(context.Configuration.GetSection("ServerConnection"));
                services.Configure<MasterOptions>(context.Configuration.GetSection("Master"));
                services.Configure<GatewayOptions>(context.Configuration.GetSection("Gateway"));
                services.Configure<ProductModeOptions>(context.Configuration.GetSection("ProductMode"));
                services.Configure<ServerCatalogOptions>(context.Configuration.GetSection("ServerCatalog"));
                services.Configure<CommandAgentOptions>(context.Configuration.GetSection("CommandAgent"));
                services.Configure<EngineerGatewayOptions>(context.Configuration.GetSection("EngineerGateway"));
                services.Configure<LoggingOptions>(context.Configuration.GetSection("Logging"));
                services.Configure<DiagnosticsOptions>(context.Configuration.GetSection("Diagnostics"));
                services.Configure<RuntimePathsOptions>(context.Configuration.GetSection("RuntimePaths"));
                services.Configure<UpdateOptions>(context.Configuration.GetSection("Updates"));
                services.Configure<UdpDataPlaneOptions>(context.Configuration.GetSection("UdpDataPlane"));
                services.Configure<RawL3ForwarderOptions>(context.Configuration.GetSection("RawL3Forwarder"));
                services.Configure<AccessLevelOptions>(context.Configuration.GetSection(AccessLevelOptions.SectionName));
                services.Configure<RdpOptions>(context.Configuration.GetSection(RdpOptions.SectionName));
                services.Configure<SftpOptions>(context.Configuration.GetSection(SftpOptions.SectionName));
                services.AddSingleton<RuntimePathBuilder>();
                services.AddSingleton<IDeviceIdentityProvider, WindowsDeviceIdentityProvider>();
                services.AddSingleton<IClipboardService, WpfClipboardService>();
                services.AddSingleton<IClientAccessPasswordStore, WindowsClientAccessPasswordStore>();
                services.AddSingleton<PelroTro.Transport.Configuration.IServerCatalogResolver,
                    PelroTro.Transport.Configuration.ServerCatalogResolver>();
                // Registered as a post-configure step, so it runs after the "ServerConnection"
                // section is bound whenever ServerConnectionOptions are built. Every consumer
                // therefore sees the post-configured values.
                services.AddSingleton<IPostConfigureOptions<ServerConnectionOptions>,
                    PelroTro.Transport.Configuration.ServerConnectionPostConfigure>();
                services.AddSingleton<PelroTro.Transport.Configuration.IServerHealthProbe,
                    PelroTro.Transport.Configuration.HttpServerHealthProbe>();
                services.AddSingleton<PelroTro.Transport.Configuration.IServerEndpointSelector,
                    PelroTro.Transport.Configuration.ServerEndpointSelector>();
                services.AddSingleton<PelroTro.Transport.Configuration.IServerHttpClientFactory,
                    PelroTro.Transport.Configuration.ServerHttpClientFactory>();
                // Built once, at the first resolution. The base URL, the device id, the roles and
                // the secret-store path are all captured at that point and stay fixed for the life
                // of the process.
                services.AddSingleton(provider =>
                {
                    // Device authorization the server HTTP clients sign every request with.
                    var server = provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value;
                    var deviceId = provider.GetRequiredService<IDeviceIdentityProvider>().GetIdentity().DeviceId;
                    // The secret store is kept per user under the roaming application-data folder
                    // and keyed by device id. The session receives the GetSecret method as a
                    // delegate rather than a secret value.
                    var secrets = new WindowsDesktopDeviceSecretStore(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", "credentials", "desktop-device"),
                        deviceId);
                    // With the engineer gateway enabled the device presents both roles, "master"
                    // and "gateway"; otherwise it presents "master" only.
                    var roles = provider.GetRequiredService<IOptions<EngineerGatewayOptions>>().Value.Enabled
                        ? new[] { "master", "gateway" }
                        : new[] { "master" };
                    // ServerBaseUrl must be an absolute URI, or new Uri throws when this singleton
                    // is first resolved. A null fallback list becomes empty, and entries that are
                    // not absolute URIs are dropped silently: a list of one absolute URL and
                    // "backup" keeps only the URL.
                    return new PelroTro.Transport.Configuration.DesktopDeviceSession(
                        new Uri(server.ServerBaseUrl),
                        deviceId,
                        roles,
                        secrets.GetSecret,
                        insecureHttpCompatibilityOrigin: server.InsecureHttpCompatibilityOrigin,
                        fallbackOrigins: (server.FallbackBaseUrls ?? [])
                            .Select(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null)
                            .OfType<Uri>());
                });
                services.AddHostedService<PelroTro.Transport.Configuration.ServerEndpointRecoveryWorker>();
                // One GatewayLocalSettingsStore instance fills three roles: the concrete type,
                // IGatewayLocalSettingsStore and the post-configure step for GatewayOptions. The
                // forwarding factories resolve that same singleton, so all three roles share one
                // object's state.
                services.AddSingleton<PelroTro.Transport.Configuration.GatewayLocalSettingsStore>();
                services.AddSingleton<PelroTro.Transport.Configuration.IGatewayLocalSettingsStore>(
                    provider => provider.GetRequiredService<PelroTro.Transport.Configuration.GatewayLocalSettingsStore>());
                services.AddSingleton<IPostConfigureOptions<GatewayOptions>>(
                    provider => provider.GetRequiredService<PelroTro.Transport.Configuration.GatewayLocalSettingsStore>());
                services.AddSingleton<PelroTro.Transport.Configuration.IGatewayRuntimeConfiguration,
                    PelroTro.Transport.Configuration.GatewayRuntimeConfiguration>();
                // A shared HttpClient whose timeout is HttpTimeoutMs clamped to 1,000–30,000 ms.
                // For example, 0 or a negative value becomes 1 s and 45,000 becomes 30 s. The
                // client is created once, so the timeout is fixed at first resolution.
                services.AddSingleton<HttpClient>(provider =>
                {
                    var options = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ServerConnectionOptions>>().Value;
                    var timeout = TimeSpan.FromMilliseconds(Math.Clamp(options.HttpTimeoutMs, 1_000, 30_000));
                    return provider.GetRequiredService<PelroTro.Transport.Configuration.IServerHttpClientFactory>().Create(timeout);
                });
                services.AddSingleton<IControlPlaneClient, HttpControlPlaneClient>();
                services.AddSingleton<ICommandAgentClient, HttpCommandAgentClient>();
                services.AddSingleton<PelroTro.Transport.Commands.IIncomingEngineerActivityStore,
                    PelroTro.Transport.Commands.IncomingEngineerActivityStore>();
                services.AddSingleton<DiagnosticAppRun>();
                services.AddSingleton<ILocalDiagnosticQueue, LocalDiagnosticQueue>();
                services.AddSingleton<IDiagnosticEventSink, DiagnosticEventSink>();
                // Registered after the plain sink: its wrapper marks session actions and its recorder is a snapshot provider.
                services.AddSessionDiagnostics("engineer");
                services.AddSingleton<PelroTro.Transport.Diagnostics.IDiagnosticEventClient,
                    PelroTro.Transport.Diagnostics.HttpDiagnosticEventClient>();
                services.AddSingleton<PelroTro.Transport.Diagnostics.IDiagnosticUploadPolicy,
                    PelroTro.Transport.Diagnostics.DiagnosticUploadPolicy>();
                services.AddHostedService<PelroTro.Transport.Diagnostics.DiagnosticUploadWorker>();
                services.AddSingleton<PelroTro.Transport.Runtime.IApplicationActivityState,
                    PelroTro.Transport.Runtime.ApplicationActivityState>();
                services.AddSingleton<PelroTro.Transport.Runtime.ISystemIdleMonitor,
                    PelroTro.Transport.Runtime.SystemIdleMonitor>();
                services.AddSingleton<PelroTro.Transport.Diagnostics.IDiagnosticTransferStatusStore,
                    PelroTro.Transport.Diagnostics.DiagnosticTransferStatusStore>();
                services.AddSingleton<PelroTro.Transport.Diagnostics.IDiagnosticBundleUploadQueue,
                    PelroTro.Transport.Diagnostics.PersistentDiagnosticBundleUploadQueue>();
                // The concrete client and IDiagnosticBundleClient resolve to the same singleton,
                // not two separate clients.
                services.AddSingleton<PelroTro.Transport.Diagnostics.HttpDiagnosticBundleClient>();
                services.AddSingleton<PelroTro.Transport.Diagnostics.IDiagnosticBundleClient>(provider =>
                    provider.GetRequiredService<PelroTro.Transport.Diagnostics.HttpDiagnosticBundleClient>());
                services.AddHostedService<PelroTro.Transport.Diagnostics.DiagnosticBundleUploadWorker>();
                services.AddSingleton<IUpdatePackageService, UpdatePackageService>();
                services.AddSingleton<IUpdateStatusStore, UpdateStatusStore>();
                services.AddSingleton<IUpdateRestartContext, WpfUpdateRestartContext>();
                services.AddSingleton<IUpdateInstallerService, UpdateInstallerService>();
                services.AddSingleton<IUpdateApplicationLifetime, WpfUpdateApplicationLifetime>();
                // Hosted services are started one after another in registration order during
                // StartAsync. These update workers therefore start after the diagnostic workers
                // registered above and before the command agent.
                services.AddHostedService<UpdateArtifactMaintenanceWorker>();
                services.AddHostedService<UpdateCheckWorker>();
                services.AddHostedService<AutomaticUpdateInstallWorker>();
                services.AddSingleton<ICommandApprovalService, WpfCommandApprovalService>();
                services.AddSingleton<IApplicationRestartService, UpdaterApplicationRestartService>();
                services.AddHostedService<CommandAgentWorker>();
                // The session manager is also read lazily by the screen connector factory below to
                // decide whether a connector's session is still live.
                services.AddSingleton<ISessionManager, ControlPlaneSessionManager>();
                services.Configure<L3InterfaceOptions>(context.Configuration.GetSection("L3Interface"));
                services.Configure<PelroTro.Transport.Overlay.OverlayTransportOptions>(
                    context.Configuration.GetSection("OverlayTransport"));
                services.AddSingleton<IRelayTransport, StubRelayTransport>();
                services.AddSingleton<HttpPacketTunnelTransport>();
                services.AddSingleton<WebSocketPacketTunnelTransport>();
                services.AddSingleton<PelroTro.Transport.DataPlane.IUdpSessionCredentialStore,
                    PelroTro.Transport.DataPlane.UdpSessionCredentialStore>();
                // Transient, unlike the singletons around it, so every resolution creates a new
                // UdpDataPlaneTransport.
                services.AddTransient<PelroTro.Transport.DataPlane.UdpDataPlaneTransport>();
                services.AddSingleton<UdpPacketTunnelTransport>();
                // Chooses the tunnel once, at first resolution. An enabled UDP data plane takes
                // priority over the overlay protocol mode. Otherwise the WebSocket mode selects
                // the WebSocket transport, and every other mode selects the HTTP transport. All
                // three concrete transports stay registered, but only the chosen one is created
                // through this interface.
                services.AddSingleton<IPacketTunnelTransport>(provider =>
                {
                    var dataPlane = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<
                        UdpDataPlaneOptions>>().Value;
                    if (dataPlane.Enabled)
                    {
                        return provider.GetRequiredService<UdpPacketTunnelTransport>();
                    }
                    var options = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<
                        PelroTro.Transport.Overlay.OverlayTransportOptions>>().Value;
                    return options.ProtocolMode == PelroTro.Transport.Overlay.OverlayProtocolMode.WebSocket
                        ? provider.GetRequiredService<WebSocketPacketTunnelTransport>()
                        : provider.GetRequiredService<HttpPacketTunnelTransport>();
                });
                services.AddSingleton<IRoutePolicyEvaluator, RoutePolicyEvaluator>();
                services.AddSingleton<IOverlayDiagnostics, OverlayDiagnostics>();
                services.AddSingleton<PelroTro.Transport.Overlay.INetworkTransportHealthStore,
                    PelroTro.Transport.Overlay.NetworkTransportHealthStore>();
                // IDiagnosticsSnapshotProvider is registered more than once in this method, here
                // and for the performance tracker below. Consumers that take IEnumerable receive
                // every registration; a single resolve returns the last one registered.
                services.AddSingleton<PelroTro.Transport.Diagnostics.OverlayDiagnosticsSnapshotProvider>();
                services.AddSingleton<IDiagnosticsSnapshotProvider>(provider =>
                    provider.GetRequiredService<PelroTro.Transport.Diagnostics.OverlayDiagnosticsSnapshotProvider>());
                // One tracker instance backs both ISessionPerformanceTracker and its
                // IDiagnosticsSnapshotProvider registration, so the data it tracks is the data it
                // reports.
                services.AddSingleton<PelroTro.Transport.Diagnostics.SessionPerformanceTracker>();
                services.AddSingleton<PelroTro.Transport.Diagnostics.ISessionPerformanceTracker>(provider =>
                    provider.GetRequiredService<PelroTro.Transport.Diagnostics.SessionPerformanceTracker>());
                services.AddSingleton<IDiagnosticsSnapshotProvider>(provider =>
                    provider.GetRequiredService<PelroTro.Transport.Diagnostics.SessionPerformanceTracker>());
                services.AddSingleton<IIcmpPingSender, SystemIcmpPingSender>();
                services.AddSingleton<IcmpGatewayLanPacketHandler>();
                services.AddSingleton<PelroTro.Transport.Overlay.TcpGatewayLanPacketHandler>();
                services.AddSingleton<PelroTro.Transport.Overlay.UdpGatewayLanPacketHandler>();
                // The ICMP, TCP and UDP handlers above are registered only as their concrete
                // types. IGatewayLanPacketHandler therefore resolves to this composite alone.
                services.AddSingleton<IGatewayLanPacketHandler, CompositeGatewayLanPacketHandler>();
                services.AddSingleton<OverlayPacketOrchestrator>();
                services.AddSingleton<PelroTro.Transport.Overlay.GatewayOverlayPacketPipeline>();
                services.AddSingleton<PelroTro.Transport.Overlay.GatewayOverlayPacketHandler>();
                // Registered as a singleton first and then exposed as a hosted service through a
                // factory. The host starts the same instance that other services resolve directly.
                // AddHostedService<GatewayOverlayWorker>() alone would create a second, separate
                // instance.
                services.AddSingleton<GatewayOverlayWorker>();
                services.AddHostedService(provider => provider.GetRequiredService<GatewayOverlayWorker>());
                services.AddSingleton<MasterOverlayPacketPump>();
                services.AddSingleton<IPeerToPeerTransport, StubPeerToPeerTransport>();
                services.AddSingleton<ILanProbeService, LanProbeService>();
                services.AddHostedService<EmbeddedGatewayWorker>();
                services.AddSingleton<IWindowsInterfaceConfigurator, PowerShellWindowsInterfaceConfigurator>();
                services.AddSingleton<IWindowsNatConfigurator, PowerShellWindowsNatConfigurator>();
                // Translated port bounds are cast to ushort. In the default unchecked context a
                // value above 65535 wraps: 70000 becomes 4464. Established-TCP idle time is read
                // in minutes; the closing, UDP and ICMP timeouts are read in seconds.
                services.AddSingleton<PelroTro.Core.RawL3.NatTable>(provider =>
                {
                    var options = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<RawL3ForwarderOptions>>().Value;
                    return new PelroTro.Core.RawL3.NatTable(new PelroTro.Core.RawL3.NatTableOptions(
                        (ushort)options.TranslatedPortStart,
                        (ushort)options.TranslatedPortEnd,
                        options.MaxMappingsPerSession,
                        options.MaxMappingsTotal,
                        TimeSpan.FromMinutes(options.TcpEstablishedIdleMinutes),
                        TimeSpan.FromSeconds(options.TcpClosingTimeoutSeconds),
                        TimeSpan.FromSeconds(options.UdpIdleSeconds),
                        TimeSpan.FromSeconds(options.IcmpIdleSeconds)));
                });
                services.AddSingleton<PelroTro.Core.RawL3.RawL3PacketTranslator>();
                services.AddSingleton<PelroTro.Windows.Networking.WinDivert.IWinDivertSessionFactory,
                    PelroTro.Windows.Networking.WinDivert.WinDivertSessionFactory>();
                services.AddSingleton<PelroTro.Windows.Networking.Lan.ILanNetworkCommandRunner,
                    PelroTro.Windows.Networking.Lan.LanNetworkCommandRunner>();
                // As with the other forwarding pairs, the concrete adapter service and
                // ILanAdapterService share one instance.
                services.AddSingleton<PelroTro.Windows.Networking.Lan.WindowsLanAdapterService>();
                services.AddSingleton<PelroTro.Windows.Networking.Lan.ILanAdapterService>(provider =>
                    provider.GetRequiredService<PelroTro.Windows.Networking.Lan.WindowsLanAdapterService>());
                services.AddHostedService<PelroTro.Windows.Networking.Lan.StartupNetworkDiagnosticsWorker>();
                services.AddSingleton<IRouteManager, WindowsRouteManager>();
                services.AddSingleton<IWintunRuntimeProbe, WintunRuntimeProbe>();
                services.AddSingleton<TunnelAdapterFactory>();
                // The adapter is whatever TunnelAdapterFactory.Create returns when ITunnelAdapter
                // is first resolved; that single result is then reused as the singleton.
                services.AddSingleton<ITunnelAdapter>(provider => provider.GetRequiredService<TunnelAdapterFactory>().Create());
                services.AddSingleton<PelroTro.Transport.Overlay.IL3PacketAdapter,
                    PelroTro.Windows.Networking.WindowsL3PacketAdapter>();
                services.AddSingleton<IEventJournal, InMemoryEventJournal>();
                services.AddSingleton<IDiagnosticsBundleService, DiagnosticsBundleService>();
                services.AddSingleton<IMasterConnectionStore, MasterConnectionStore>();
                services.AddSingleton<MasterMainViewModel>();
                services.AddSingleton<IObjectDetailsWindowService, ObjectDetailsWindowService>();
                services.AddSingleton<IClientLanSettingsWindowService, ClientLanSettingsWindowService>();
                services.AddSingleton<PelroTro.Transport.Configuration.DesktopDeviceWebSocketConnector>();
                // The guard is built with this device's own id, read once from the identity
                // provider when the guard is first resolved.
                services.AddSingleton(provider => new LocalGatewayGuard(provider.GetRequiredService<IDeviceIdentityProvider>().GetIdentity().DeviceId));
                services.AddSingleton<GatewayAccessPermitStore>();
                services.AddHostedService<GatewayAccessPermitWorker>();
                services.AddHostedService<EngineerDiagnosticRequestWorker>();
                services.AddSingleton<IClientLanManagementService, ClientLanManagementService>();
                services.AddSingleton<PelroTro.Transport.Configuration.IGatewaySessionConfigurationLeaseManager,
                    PelroTro.Transport.Configuration.GatewaySessionConfigurationLeaseManager>();
                services.AddSingleton<PelroTro.Transport.Configuration.IGatewayAccessPolicyStore,
                    PelroTro.Transport.Configuration.GatewayAccessPolicyStore>();
                services.AddSingleton<RdpTunnelApi>();
                services.AddSingleton<IRdpHostProbe, WindowsRdpHostProbe>();
                services.AddHostedService<GatewayRdpWorker>();
                services.AddSingleton<SftpTunnelApi>();
                services.AddSingleton<ISftpHostLauncher, WindowsSftpHostLauncher>();
                services.AddHostedService<GatewaySftpWorker>();
                services.AddSingleton<IRdpViewerLauncher, WindowsRdpViewerLauncher>();
                services.AddSingleton<EngineerRdpService>();
                services.AddSingleton<EngineerSftpService>();
                // The carrier is created once, from the configured base URL, the compatibility
                // origin and the shared device session, when ScreenTunnelApi is first resolved.
                services.AddSingleton(provider =>
                {
                    // Screen needs TLS; on the plain-HTTP compatibility origin it is carried through the Portal's carrier.
                    var server = provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value;
                    return new ScreenTunnelApi(
                        provider.GetRequiredService<PelroTro.Transport.Configuration.IServerHttpClientFactory>(),
                        provider.GetRequiredService<PelroTro.Transport.Configuration.IServerEndpointSelector>(),
                        provider.GetRequiredService<PelroTro.Transport.Configuration.DesktopDeviceWebSocketConnector>(),
                        ScreenHttpCarrier.TryCreate(server.ServerBaseUrl, server.InsecureHttpCompatibilityOrigin,
                            provider.GetRequiredService<PelroTro.Transport.Configuration.DesktopDeviceSession>()));
                });
                // Each call builds a new RemoteScreenConnector for one session and gateway. Its
                // liveness check reads ISessionManager.CurrentSession again on every call. It is
                // true only while that session is Active and its Id equals the connector's
                // sessionId, so a connector for an ended or replaced session sees false.
                services.AddSingleton<Func<Guid, string, RemoteScreenConnector>>(provider => (sessionId, gatewayId) =>
                    new RemoteScreenConnector(provider.GetRequiredService<ScreenTunnelApi>(), sessionId, gatewayId,
                        () => provider.GetRequiredService<ISessionManager>().CurrentSession is { State: PelroTro.Core.Sessions.SessionState.Active } session
                            && session.Id == sessionId));
                services.AddSingleton(provider =>
                {
                    var server = provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value;
                    // Trailing slashes are trimmed and exactly one is added, so "…/api" and
                    // "…/api///" both become "…/api/". Relative paths resolved against this base
                    // URI then extend "api" instead of replacing it.
                    var origin = new Uri(server.ServerBaseUrl.TrimEnd('/') + "/");
                    return new EngineerCloudService(origin, new WindowsEngineerAccountTokenStore(origin), null,
                        server.InsecureHttpCompatibilityOrigin, provider.GetRequiredService<PelroTro.Transport.Configuration.IServerEndpointSelector>());
                });
                // Cloud sync state is stored as a JSON file in the per-user roaming
                // application-data folder.
                services.AddSingleton<IEngineerCloudSyncStateStore>(_ => new FileEngineerCloudSyncStateStore(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", "engineer-cloud-sync.json")));
                services.AddSingleton<EngineerCloudSync>();
                services.AddSingleton(provider => new GatewayOwnershipClient(
                    provider.GetRequiredService<PelroTro.Transport.Configuration.IServerHttpClientFactory>(),
                    provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value,
                    provider.GetRequiredService<IOptions<AccessLevelOptions>>().Value,
                    provider.GetRequiredService<PelroTro.Transport.Configuration.DesktopDeviceSession>()));
                services.AddSingleton(provider => new GatewayNetworkToolsClient(provider.GetRequiredService<ICommandAgentClient>(),
                    provider.GetRequiredService<IDeviceIdentityProvider>().GetIdentity().DeviceId));
                // The privileged client connects over a named pipe under the Engineer role.
                services.AddSingleton<IPrivilegedClient>(_ => new NamedPipePrivilegedClient(PrivilegedRole.Engineer));
                // ActivatorUtilities fills DesktopServiceUpdate's constructor from the container
                // and takes PrivilegedRole.Engineer as the explicitly supplied argument.
                services.AddSingleton<IDesktopServiceUpdate>(provider =>
                    ActivatorUtilities.CreateInstance<DesktopServiceUpdate>(provider, PrivilegedRole.Engineer));
                // Resolved in OnStartup only after StartAsync has completed, on the dispatcher
                // thread.
                services.AddSingleton<MainWindow>();
            })
            .Build();

    /// <summary>
    /// async void: any exception past the first await that is not caught here would reach the
    /// dispatcher. Each startup step therefore sits inside a try that shows the failure and exits
    /// with code -1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Local-screen mode skips the instance guard, the host and the crash handlers entirely.
        // The window is built directly from the parsed code, with no dependency injection.
        if (LocalScreenStartup.IsRequested(e.Args))
        {
            try
            {
                AppThemeManager.Apply(AppThemeManager.LoadSelection(AppThemeScope.Engineer), AppThemeScope.Engineer, save: false);
                MainWindow = new LocalScreenClientWindow(LocalScreenStartup.ParseCode(e.Args));
                MainWindow.Show();
            }
            catch (Exception exception)
            {
                ShowStartupFailure("local-screen", exception);
                Shutdown(-1);
                return;
            }
            // base.OnStartup runs only after the window has been shown successfully; on failure
            // the method returns before reaching it.
            base.OnStartup(e);
            return;
        }

        // A failed acquire still returns a guard. The guard signals the primary instance and is
        // disposed in finally, so its handle is released even if signalling throws. This process
        // then exits with code 0.
        if (!SingleInstanceApplicationGuard.TryAcquire(SingleInstanceName, out var instanceGuard))
        {
            try
            {
                instanceGuard.SignalPrimaryInstance();
            }
            finally
            {
                instanceGuard.Dispose();
            }

            Shutdown();
            return;
        }

        // Stored before anything else can fail. Shutdown(-1) still raises Exit, so OnExit disposes
        // the guard even after a startup failure.
        _singleInstance = instanceGuard;
        // Installed before the host is built. Until _host is set, the handlers still write crash
        // reports but skip logging and event tracking.
        InstallCrashHandlers();
        try
        {
            AppThemeManager.Apply(AppThemeManager.LoadSelection(AppThemeScope.Engineer), AppThemeScope.Engineer, save: false);
            _host = BuildHost();
            // Awaited on the UI thread, so WPF's synchronization context resumes the rest of this
            // block on the dispatcher. Every hosted service has started before the main window is
            // created.
            await _host.StartAsync();
            var logger = _host.Services.GetRequiredService<ILogger<App>>();
            logger.LogInformation("PelroTro Master host started.");
            // Records the start together with the version configured in
            // UpdateOptions.CurrentVersion.
            _host.Services.GetRequiredService<IDiagnosticEventSink>().Track(
                "app.started",
                "MasterApp opened",
                attributes: new Dictionary<string, object?>
                {
                    ["appVersion"] = _host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<UpdateOptions>>().Value.CurrentVersion
                });
            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            // The listener starts only after MainWindow is assigned, so an activation request from
            // a later launch targets this window.
            _singleInstance.StartActivationListener(RequestMainWindowActivation);
            // After an update restart the window is resolved and assigned but not shown. A later
            // launch's activation request calls Show on it.
            if (UpdateStartupOptions.ShouldStartHidden(e.Args))
            {
                logger.LogInformation("PelroTro Master restarted hidden after update.");
            }
            else
            {
                mainWindow.Show();
            }
        }
        catch (Exception exception)
        {
            // Covers failures in theme loading, host build or start, and window resolution. If
            // BuildHost threw, _host stays null and OnExit skips the host; if StartAsync threw,
            // OnExit still stops and disposes the host.
            ShowStartupFailure("master", exception);
            Shutdown(-1);
            return;
        }
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            try
            {
                // GetService rather than GetRequiredService, so a missing registration does not
                // throw during exit.
                _host.Services.GetService<IDiagnosticEventSink>()?.Track(
                    "app.closed",
                    "MasterApp closed",
                    "info");
                // The view model gets 20 s and the host stop gets a separate 5 s. If the first
                // task ends cancelled, the catch logs and StopAsync is never called; the host is
                // only disposed.
                using var shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var main = _host.Services.GetService<MasterMainViewModel>();
                if (main is not null)
                {
                    // The view model shuts down before the host stops, so the host's services are
                    // still running while it does.
                    WaitOnDispatcher(main.ShutdownAsync(shutdownCts.Token));
                }
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                WaitOnDispatcher(_host.StopAsync(stopCts.Token));
            }
            catch (OperationCanceledException)
            {
                var logger = _host.Services.GetService<ILogger<App>>();
                logger?.LogWarning("PelroTro Master host stop timed out.");
            }
            finally
            {
                _host.Dispose();
            }
        }
        _singleInstance?.Dispose();

        base.OnExit(e);
    }

    /// <summary>Keeps the dispatcher running until <paramref name="task"/> ends, so its continuations on this thread still run.</summary>
    private static void WaitOnDispatcher(Task task)
    {
        // The continuation runs on the thread pool, so ending the frame does not need the UI
        // thread, which is busy in the nested loop. PushFrame runs dispatcher messages until
        // Continue is false. GetResult then rethrows the task's own exception, or
        // OperationCanceledException, rather than an AggregateException.
        var frame = new DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Shows, restores and focuses the main window. Does nothing when no window has been assigned
    /// yet.
    /// </summary>
    private void ActivateMainWindow()
    {
        var window = MainWindow;
        if (window is null)
        {
            return;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        // Setting Topmost and clearing it again lifts the window above other windows without
        // leaving it pinned on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private void RequestMainWindowActivation()
    {
        // Once dispatcher shutdown has begun, the request is dropped instead of queuing work that
        // would never run.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Queued with BeginInvoke, so the window calls run on the dispatcher thread whichever
        // thread calls this method, and the caller does not wait for them.
        Dispatcher.BeginInvoke(new Action(ActivateMainWindow));
    }

    private static void ShowStartupFailure(string role, Exception exception)
    {
        // The report is written first so its path can be shown in the message box, together with
        // the role and the exception message.
        var crashPath = CrashReportWriter.WriteStartupFailure(role, exception);
        MessageBox.Show(
            $"PelroTro не удалось запустить ({role}).\n\n{exception.Message}\n\nЖурнал ошибки: {crashPath}",
            "Ошибка запуска PelroTro",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Hooks three exception sources. Each one writes a crash report under the "master" role and
    /// logs through the host when it exists.
    /// </summary>
    private void InstallCrashHandlers()
    {
        if (_crashHandlersInstalled)
        {
            return;
        }

        _crashHandlersInstalled = true;
        // UI-thread exceptions are reported, logged, tracked as critical_error and shown to the
        // user. Handled = true then keeps the application running instead of terminating.
        DispatcherUnhandledException += (_, args) =>
        {
            var crashPath = CrashReportWriter.Write("master", "dispatcher-unhandled", args.Exception);
            var logger = _host?.Services.GetService<ILogger<App>>();
            logger?.LogError(args.Exception, "Dispatcher unhandled exception. CrashReport={CrashReport}", crashPath);
            _host?.Services.GetService<IDiagnosticEventSink>()?.Track(
                "critical_error",
                args.Exception.Message,
                "critical",
                exceptionType: args.Exception.GetType().Name,
                attributes: new Dictionary<string, object?> { ["crashReport"] = crashPath });
            MessageBox.Show(
                $"PelroTro Инженер перехватил ошибку и продолжит работу.\n\n{args.Exception.Message}\n\nTXT-отчёт: {crashPath}",
                "Ошибка PelroTro Инженер",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };

        // This event cannot stop the process from terminating, so it only writes a report and
        // logs; no dialog is shown. Exception objects that are not Exception instances are
        // ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                var crashPath = CrashReportWriter.Write("master", "appdomain-unhandled", exception);
                var logger = _host?.Services.GetService<ILogger<App>>();
                logger?.LogCritical(exception, "Fatal unhandled exception. CrashReport={CrashReport}", crashPath);
            }
        };

        // Raised for a faulted task whose exception was never read. SetObserved marks the
        // exception as observed, so the runtime does not escalate it further.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            var crashPath = CrashReportWriter.Write("master", "unobserved-task", args.Exception);
            var logger = _host?.Services.GetService<ILogger<App>>();
            logger?.LogError(args.Exception, "Unobserved task exception. CrashReport={CrashReport}", crashPath);
            args.SetObserved();
        };
    }
}
