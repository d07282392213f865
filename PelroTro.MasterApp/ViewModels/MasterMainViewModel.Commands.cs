/*
 * View-model commands for the engineer's main window: they find a remote Client on the server,
 * check whether it answers, restart it, keep the list of routes to request, and check for and
 * install application updates. Most commands set a busy flag and call NotifyCanExecuteChanged,
 * then always clear the flag in a finally block so the button comes back even after a failure.
 * Remote commands go through the command agent as DeviceCommandDto values and are matched to
 * results by CommandId. Update state comes from the shared update status store and is copied into
 * bindable properties by SyncUpdateStatus.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelroTro.MasterApp.Connections;
using PelroTro.Core.Versioning;
using PelroTro.Protocol.Auth;
using PelroTro.Protocol.Control;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel : ObservableObject
{
    public string DiscoveryTrafficSummary
    {
        get
        {
            // Picks one of four texts from the two flags; both set wins first, then broadcast
            // alone, then multicast alone, else neither.
            if (AllowBroadcastTraffic && AllowMulticastTraffic)
            {
                return "UDP broadcast и multicast разрешены для добавленных подсетей.";
            }

            if (AllowBroadcastTraffic)
            {
                return "Разрешён только UDP broadcast; multicast будет блокироваться.";
            }

            return AllowMulticastTraffic
                ? "Разрешён только UDP multicast; broadcast будет блокироваться."
                : "UDP broadcast и multicast запрещены.";
        }
    }
    public string GatewayConfigResult { get => _gatewayConfigResult; private set => SetProperty(ref _gatewayConfigResult, value); }
    public string OverlayDiagnosticsText { get => _overlayDiagnosticsText; private set => SetProperty(ref _overlayDiagnosticsText, value); }
    public string DiagnosticsBundleResult { get => _diagnosticsBundleResult; private set => SetProperty(ref _diagnosticsBundleResult, value); }
    public string UpdateStatus { get => _updateStatus; private set => SetProperty(ref _updateStatus, value); }
    public bool IsUpdatePrepared => !string.IsNullOrWhiteSpace(_preparedUpdatePackagePath);
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        // The tooltip is computed from this flag, so it is re-raised only when SetProperty reports
        // a real change.
        private set
        {
            if (SetProperty(ref _isUpdateAvailable, value))
            {
                OnPropertyChanged(nameof(UpdateButtonToolTip));
            }
        }
    }
    public string DiagnosticTransferStatus { get => _diagnosticTransferStatus; private set => SetProperty(ref _diagnosticTransferStatus, value); }
    public string ConnectionPreflightSummary { get => _connectionPreflightSummary; private set => SetProperty(ref _connectionPreflightSummary, value); }
    public string SessionPerformanceSummary { get => _sessionPerformanceSummary; private set => SetProperty(ref _sessionPerformanceSummary, value); }

    public string UpdateButtonToolTip => IsUpdateAvailable
        ? "Доступно обновление"
        : "Проверить обновления";
    public string CurrentVersion => BuildVersion.Current;
    public string AppRunId => _diagnostics.AppRunId;
    public string CurrentSessionId { get => _currentSessionId; private set => SetProperty(ref _currentSessionId, value); }
    /// <summary>
    /// HasLastError is computed from LastError, so it must be re-raised whenever the error text
    /// changes.
    /// </summary>
    public string LastError { get => _lastError; private set { if (SetProperty(ref _lastError, value)) OnPropertyChanged(nameof(HasLastError)); } }
    public bool HasLastError => !string.IsNullOrWhiteSpace(LastError);
    public string ServerBaseUrl => _serverOptions.ServerBaseUrl;
    public string ThisComputerDisplayId => _identity.DisplayId;
    public string ThisComputerDeviceId => _identity.DeviceId;
    public string EmbeddedGatewayStatus => _engineerGatewayOptions.Enabled ? "включён" : "выключен";
    public string CommandPolicyText => FormatCommandPolicy(_commandAgentOptions.CommandPolicy);
    public string ThisComputerSummary => $"ID {ThisComputerDisplayId}, Client {EmbeddedGatewayStatus}";
    public string FullModeSummary => !_engineerGatewayOptions.Enabled
        ? "Full-режим: встроенный Client отключён настройкой."
        : $"Full-режим: этот компьютер виден другим инженерам как Client. ID {ThisComputerDisplayId}.";
    /// <summary>
    /// Runs the route conflict diagnosis on every read, so the text reflects the current local
    /// routing table rather than a cached result.
    /// </summary>
    public string SelectedSiteNetworkSummary
    {
        get
        {
            if (SelectedSite is null)
            {
                return "Объект не выбран.";
            }

            var routeDiagnostic = DiagnoseLocalRouteConflict(SelectedSite.PublishedSubnet);
            return $"Удалённая сторона: {SelectedSite.Name}, ID {SelectedSite.GatewayDisplayId}, LAN {SelectedSite.LanStatusSummary}, подсеть {SelectedSite.PublishedSubnet}\n" +
                   $"Локальная сторона: сервер {ServerBaseUrl}, адаптер PelroTro L3, маршрут к {SelectedSite.PublishedSubnet}, конфликт: {(routeDiagnostic.HasConflict ? routeDiagnostic.Details : "нет")}";
        }
    }

    private async Task LoginAsync()
    {
        var response = await _controlPlaneClient.LoginAsync(new LoginRequest(Login, "stub-password"));
        FooterStatus = $"Dev Mode вход выполнен: {response.User.DisplayName}";
        // Sent with force: true right after a successful login, so the control centre hears about
        // the new session without waiting.
        await SendControlCenterTelemetryAsync(force: true);
    }

    private void AddConnectionRoute()
    {
        if (!IsRouteSelectionEnabled)
        {
            return;
        }

        ConnectionRoutes.Add(new ConnectionRouteItemViewModel("", ""));
    }

    /// <summary>
    /// If the last row is removed, a blank one is added back, so the editor always shows at least
    /// one route row.
    /// </summary>
    private void RemoveConnectionRoute(ConnectionRouteItemViewModel? route)
    {
        if (!IsRouteSelectionEnabled || route is null)
        {
            return;
        }

        ConnectionRoutes.Remove(route);
        if (ConnectionRoutes.Count == 0)
        {
            AddConnectionRoute();
        }
    }

    private void ResetConnectionRoutes(IReadOnlyList<string>? publishedRoutes, MasterConnectionProfile? profile = null)
    {
        if (!IsRouteSelectionEnabled)
        {
            return;
        }

        ConnectionRoutes.Clear();
        if (profile?.Routes is { Count: > 0 })
        {
            foreach (var savedRoute in profile.Routes)
            {
                if (!string.IsNullOrWhiteSpace(savedRoute.Destination))
                {
                    ConnectionRoutes.Add(new ConnectionRouteItemViewModel(savedRoute.Destination.Trim(), savedRoute.Note.Trim()));
                }
            }
        }

        // Saved profile routes take precedence; published routes are ignored once any saved route
        // was loaded.
        if (ConnectionRoutes.Count > 0)
        {
            return;
        }

        var routes = publishedRoutes?
            .Where(route => !string.IsNullOrWhiteSpace(route))
            .ToArray() ?? Array.Empty<string>();

        if (routes.Length == 0)
        {
            ConnectionRoutes.Add(new ConnectionRouteItemViewModel("192.168.1.0/24", "Основной маршрут"));
            return;
        }

        for (var index = 0; index < routes.Length; index++)
        {
            ConnectionRoutes.Add(new ConnectionRouteItemViewModel(
                routes[index].Trim(),
                index == 0 ? "Основная сеть Client" : "Сеть Client"));
        }
    }

    /// <summary>
    /// Destinations only, already normalized and de-duplicated by GetConnectionRouteItems.
    /// </summary>
    private IReadOnlyList<string> GetConnectionRoutes()
    {
        return GetConnectionRouteItems().Select(route => route.Destination).ToArray();
    }

    private IReadOnlyList<MasterConnectionRoute> GetConnectionRouteItems()
    {
        var routes = new List<MasterConnectionRoute>();
        foreach (var item in ConnectionRoutes)
        {
            if (!TryNormalizeRoute(item.Destination, out var normalized))
            {
                continue;
            }

            item.Destination = normalized;
            if (!routes.Any(route => string.Equals(route.Destination, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                routes.Add(new MasterConnectionRoute
                {
                    Destination = normalized,
                    Note = item.Note.Trim()
                });
            }
        }

        return routes;
    }

    private static bool TryNormalizeRoute(string value, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Contains('/'))
        {
            var parts = trimmed.Split('/', 2);
            if (IPAddress.TryParse(parts[0], out _) && int.TryParse(parts[1], out var prefix) && prefix is >= 0 and <= 32)
            {
                normalized = trimmed;
                return true;
            }

            return false;
        }

        if (IPAddress.TryParse(trimmed, out _))
        {
            normalized = $"{trimmed}/32";
            return true;
        }

        return false;
    }

    private async Task CheckUpdateAsync()
    {
        // The flag is raised before the first await, so the command is disabled for the whole
        // check.
        _isCheckingUpdate = true;
        CheckUpdateCommand.NotifyCanExecuteChanged();
        try
        {
            UpdateStatus = "Проверяю обновление...";
            var result = await _updatePackageService.CheckAndPrepareAsync();
            // The result goes into the shared store first, and SyncUpdateStatus then reads it
            // back, so the window and the store show the same state.
            _updateStatusStore.Update(result);
            SyncUpdateStatus();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Manual update check failed.");
            // On failure the store is not updated; only the status text shows the exception
            // message.
            UpdateStatus = "Обновление не проверено: " + exception.Message;
        }
        finally
        {
            _isCheckingUpdate = false;
            CheckUpdateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The checks run in order. With no prepared package nothing happens. An active session defers
    /// installation. Installer-based updates are handed to the store. Otherwise the in-place
    /// installer starts.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (string.IsNullOrWhiteSpace(_preparedUpdatePackagePath))
        {
            UpdateStatus = "Сначала нужно скачать и проверить обновление.";
            return;
        }

        if (_activityState.HasActiveSession)
        {
            UpdateStatus = "Обновление готово и будет установлено после завершения активной сессии.";
            return;
        }

        if (_updateStatusStore.Snapshot.RequiresInstaller)
        {
            // The installer is handed off by AutomaticUpdateInstallWorker, which then closes the app.
            UpdateStatus = _updateStatusStore.RequestInstall(_preparedUpdatePackagePath)
                ? "Приложение закроется и запустит установщик обновления."
                : "Подготовленное обновление изменилось. Проверьте обновление ещё раз.";
            return;
        }

        UpdateStatus = "Приложение закроется, обновится и запустится заново.";
        await _updateInstallerService.StartInstallAsync(_preparedUpdatePackagePath);
        // Shutdown is queued on the dispatcher rather than called inline, so this command's
        // continuation and the status update can finish first.
        Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
    }

    /// <summary>
    /// Only adopts a non-blank store message that differs from the current text, so a local message
    /// such as a failure text is not cleared by an empty snapshot.
    /// </summary>
    private void SyncUpdateStatus()
    {
        var snapshot = _updateStatusStore.Snapshot;
        if (!string.IsNullOrWhiteSpace(snapshot.Message) && !string.Equals(UpdateStatus, snapshot.Message, StringComparison.Ordinal))
        {
            UpdateStatus = snapshot.Message;
        }

        IsUpdateAvailable = snapshot.UpdateAvailable;
        // A path is treated as prepared only when the snapshot says the package is prepared; a
        // leftover path without that flag clears the prepared state.
        var preparedPath = snapshot.PackagePrepared ? snapshot.PackagePath : null;
        // IsUpdatePrepared and the install command depend on this field but are not raised by any
        // setter, so both are raised here when the path actually changes.
        if (!string.Equals(_preparedUpdatePackagePath, preparedPath, StringComparison.Ordinal))
        {
            _preparedUpdatePackagePath = preparedPath;
            OnPropertyChanged(nameof(IsUpdatePrepared));
            InstallUpdateCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task FindObjectAsync()
    {
        var query = NormalizeSearchValue(ObjectSearchId);
        if (string.IsNullOrWhiteSpace(query))
        {
            FooterStatus = "Введите ID объекта или выберите карточку из списка.";
            return;
        }

        _isFindingObject = true;
        FindObjectCommand.NotifyCanExecuteChanged();
        FooterStatus = "Ищу Client на сервере… При медленной связи поиск может занять до минуты.";
        try
        {
            // The site list is loaded at most twice, with a 750 ms pause between tries; the
            // attempt count logged by ReportFindObjectFailure mirrors this value.
            var sites = await ControlPlaneRequestRetry.ExecuteAsync(
                _ => LoadServerSitesAsync(),
                maxAttempts: 2,
                retryDelay: TimeSpan.FromMilliseconds(750));
            // The first match wins. This computer's own gateway and non-connectable sites are
            // excluded. The display ID, gateway ID and a published route CIDR must equal the
            // normalized query, while the object name only needs to contain it.
            var site = sites.FirstOrDefault(site => !string.Equals(site.GatewayId, ThisComputerDeviceId, StringComparison.OrdinalIgnoreCase) &&
                                                    RemoteSiteConnectionPolicy.IsConnectableClient(site) &&
                                                    (NormalizeSearchValue(site.DisplayId) == query ||
                                                     NormalizeSearchValue(site.GatewayId) == query ||
                                                     NormalizeSearchValue(site.ObjectName).Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                                     site.PublishedRoutes.Any(route => NormalizeSearchValue(route.Cidr) == query)));
            if (site is null)
            {
                FooterStatus = $"Client с ID {ObjectSearchId} сейчас не найден на сервере.";
                return;
            }

            var temporarySite = CreateSiteItem(site);
            // The found site is saved as opened before the list is rebuilt, and the filter is
            // switched to its online state, so it is visible in the rebuilt list.
            _connectionStore.UpsertFromSite(temporarySite, markOpened: true);
            ConnectionFilter = temporarySite.IsOnline
                ? ConnectionListFilter.Online
                : ConnectionListFilter.Offline;
            ApplySites(sites, temporarySite.GatewayId);
            // ApplySites may build new item instances, so the matching item from Sites is
            // selected; the temporary item is a fallback if it is absent.
            var selectedSite = Sites.FirstOrDefault(item => item.GatewayId == temporarySite.GatewayId) ?? temporarySite;
            SelectedSite = selectedSite;
            FooterStatus = $"Client найден: {selectedSite.Name}. Проверьте сеть и настройки, затем нажмите «Подключиться».";
            ObjectNavigationRequested?.Invoke(false);
        }
        catch (TaskCanceledException exception)
        {
            ReportFindObjectFailure(
                exception,
                "CONTROL_PLANE_TIMEOUT",
                "Сервер не ответил за отведённое время. Engineer продолжает работу — проверьте интернет и повторите поиск.");
        }
        catch (HttpRequestException exception)
        {
            ReportFindObjectFailure(
                exception,
                "CONTROL_PLANE_UNAVAILABLE",
                "Не удалось связаться с сервером. Engineer продолжает работу — проверьте интернет и повторите поиск.");
        }
        catch (Exception exception)
        {
            ReportFindObjectFailure(
                exception,
                "FIND_OBJECT_FAILED",
                "Не удалось выполнить поиск Client. Engineer продолжает работу — повторите попытку.");
        }
        finally
        {
            _isFindingObject = false;
            FindObjectCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Puts the failure in four places: the log, the server status value, LastError and the footer.
    /// It also tracks a diagnostics event carrying the normalized query and the error code. The
    /// attempts and timeout entries are fixed values, not measured ones.
    /// </summary>
    private void ReportFindObjectFailure(Exception exception, string errorCode, string userMessage)
    {
        _logger.LogWarning(exception, "Client lookup failed with {ErrorCode}.", errorCode);
        SetStatusValue("Сервер", "недоступен");
        LastError = userMessage;
        FooterStatus = userMessage;
        _diagnostics.Track(
            "ui.find_object_failed",
            userMessage,
            "warning",
            "master",
            null,
            null,
            NormalizeSearchValue(ObjectSearchId),
            errorCode,
            new Dictionary<string, object?>
            {
                ["attempts"] = 2,
                ["requestTimeoutSeconds"] = 30,
                ["exceptionType"] = exception.GetType().Name
            },
            "behavior",
            "high",
            "failed",
            null);
    }

    /// <summary>
    /// With a null argument the current selection is used; with neither, the user is asked to
    /// choose a site.
    /// </summary>
    private void OpenSiteDetails(SiteItemViewModel? site)
    {
        if (site is not null)
        {
            SelectedSite = site;
            _connectionStore.UpsertFromSite(site, markOpened: true);
        }

        if (SelectedSite is null)
        {
            FooterStatus = "Выберите объект.";
            return;
        }

        ObjectNavigationRequested?.Invoke(false);
    }

    /// <summary>
    /// The site is selected even when LAN management is not yet allowed, so the following
    /// connection attempt targets it. Navigation passes true here, while OpenSiteDetails passes
    /// false.
    /// </summary>
    private void OpenClientLanSettings(SiteItemViewModel? site)
    {
        site ??= SelectedSite;
        if (site is null)
        {
            FooterStatus = "Выберите объект для настройки Client.";
            return;
        }

        SelectedSite = site;
        if (!CanManageClientLan)
        {
            FooterStatus = "Сначала установите соединение с выбранным Client.";
            return;
        }

        ObjectNavigationRequested?.Invoke(true);
    }

    /// <summary>
    /// The connection check runs only if loading left a site selected.
    /// </summary>
    private async Task InitializeAsync()
    {
        await LoadSitesAsync();
        if (SelectedSite is not null)
        {
            await CheckClientConnectionAsync();
        }
    }

    /// <summary>
    /// The busy flag prevents overlapping checks. An offline site is reported from server state
    /// alone, without sending a command.
    /// </summary>
    private async Task CheckClientConnectionAsync()
    {
        var site = SelectedSite;
        if (site is null || _isCheckingClientConnection)
        {
            return;
        }

        if (!site.IsOnline)
        {
            ClientConnectionStatus = "Client не в сети";
            ClientConnectionDetails = "Сервер давно не получал сигнал связи от Client.";
            ClientConnectionStatusBrush = "#EAB308";
            return;
        }

        _isCheckingClientConnection = true;
        CheckClientConnectionCommand.NotifyCanExecuteChanged();
        ClientConnectionStatus = "Проверяем отклик Client...";
        ClientConnectionDetails = "Команда отправляется через PelroTro Server.";
        ClientConnectionStatusBrush = "#EAB308";

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // A fresh hyphen-free GUID identifies this ping, so only its own result is picked from
            // the shared result list.
            var command = new DeviceCommandDto(Guid.NewGuid().ToString("N"), site.GatewayId, DeviceCommandType.Ping, DateTimeOffset.UtcNow);
            await _commandAgentClient.EnqueueAsync(command);

            // Polls 12 times at 500 ms, which is the 6 seconds quoted in the timeout message.
            // Changing either number requires changing the text too.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(500);
                var results = await _commandAgentClient.GetResultsAsync();
                // If several results share the command ID, the one with the latest completion time
                // is used.
                var result = results
                    .Where(item => item.CommandId == command.CommandId)
                    .OrderByDescending(item => item.CompletedAtUtc)
                    .FirstOrDefault();
                if (result is null)
                {
                    continue;
                }

                stopwatch.Stop();
                // NoChanges counts as success here as well as Succeeded; any other result is shown
                // with the agent's message.
                if (result.Result is DeviceCommandResult.Succeeded or DeviceCommandResult.NoChanges)
                {
                    ClientConnectionStatus = "Client доступен";
                    ClientConnectionDetails = $"Ответ получен через {stopwatch.ElapsedMilliseconds} мс. Проверено: {DateTimeOffset.Now:HH:mm:ss}.";
                    ClientConnectionStatusBrush = "#22C55E";
                    return;
                }

                ClientConnectionStatus = "Client не подтвердил доступность";
                ClientConnectionDetails = result.Message;
                ClientConnectionStatusBrush = "#EF4444";
                return;
            }

            stopwatch.Stop();
            ClientConnectionStatus = "Client не отвечает";
            ClientConnectionDetails = "За 6 секунд ответ по командному каналу не получен.";
            ClientConnectionStatusBrush = "#EF4444";
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            ClientConnectionStatus = "Не удалось проверить Client";
            ClientConnectionDetails = exception.Message;
            ClientConnectionStatusBrush = "#EF4444";
            _logger.LogWarning(exception, "Client connectivity check failed. GatewayId={GatewayId}", site.GatewayId);
        }
        finally
        {
            _isCheckingClientConnection = false;
            CheckClientConnectionCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Asks for confirmation before setting the busy flag, so cancelling leaves the command
    /// available. The restart happens in two phases: waiting for the command result, then waiting
    /// for a fresh heartbeat from the server.
    /// </summary>
    private async Task RestartClientAsync()
    {
        var site = SelectedSite;
        if (site is null || _isRestartingClient)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            $"Перезапустить PelroTro Client на объекте «{site.Name}»?\n\nТекущее подключение прервётся. После запуска Client подключитесь к объекту вручную.",
            "Перезапуск Client",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        _isRestartingClient = true;
        RestartClientCommand.NotifyCanExecuteChanged();
        ClientConnectionStatus = "Перезапускаем Client...";
        ClientConnectionDetails = "Команда отправлена. Ожидаем новый сигнал связи от приложения.";
        ClientConnectionStatusBrush = "#EAB308";

        // The last-seen time is captured before the command is sent, so a later heartbeat can be
        // told apart from the one that was already known.
        var previousLastSeen = site.LastSeenUtc;
        try
        {
            var command = new DeviceCommandDto(Guid.NewGuid().ToString("N"), site.GatewayId, DeviceCommandType.RestartClient, DateTimeOffset.UtcNow);
            await _commandAgentClient.EnqueueAsync(command);

            // Up to 20 polls at 500 ms, about 10 seconds, for the restart result. Success breaks
            // out early, and a failure result ends the command. If no result arrives, the code
            // still goes on to wait for a heartbeat.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(500);
                var results = await _commandAgentClient.GetResultsAsync();
                var result = results
                    .Where(item => item.CommandId == command.CommandId)
                    .OrderByDescending(item => item.CompletedAtUtc)
                    .FirstOrDefault();
                if (result is null)
                {
                    continue;
                }

                if (result.Result is DeviceCommandResult.Succeeded or DeviceCommandResult.NoChanges)
                {
                    break;
                }

                ClientConnectionStatus = "Client не перезапущен";
                ClientConnectionDetails = result.Message;
                ClientConnectionStatusBrush = "#EF4444";
                return;
            }

            // 45 polls at 2 seconds make the 90 seconds quoted in the message below.
            for (var attempt = 0; attempt < 45; attempt++)
            {
                await Task.Delay(2000);
                var sites = await _controlPlaneClient.GetSitesAsync();
                var updated = sites.FirstOrDefault(item => item.GatewayId == site.GatewayId);
                // The site must be online and must have been seen more than 2 seconds after the
                // pre-restart time. This keeps a heartbeat timestamp from just before the restart
                // from counting as the new one.
                if (updated is not null && updated.IsOnline && updated.LastSeenUtc > previousLastSeen.AddSeconds(2))
                {
                    // The list is fetched again and applied with this gateway preferred, so the
                    // window shows the restarted Client's current state.
                    var refreshedSites = await _controlPlaneClient.GetSitesAsync();
                    ApplySites(refreshedSites, site.GatewayId);
                    ClientConnectionStatus = "Client перезапущен";
                    ClientConnectionDetails = "Получен новый сигнал связи. Теперь подключитесь к объекту вручную.";
                    ClientConnectionStatusBrush = "#22C55E";
                    return;
                }
            }

            ClientConnectionStatus = "Ожидаем Client";
            ClientConnectionDetails = "Новый сигнал связи не получен за 90 секунд. Попросите пользователя открыть PelroTro или перезагрузить компьютер.";
            ClientConnectionStatusBrush = "#EF4444";
        }
        catch (Exception exception)
        {
            ClientConnectionStatus = "Не удалось перезапустить Client";
            ClientConnectionDetails = exception.Message;
            ClientConnectionStatusBrush = "#EF4444";
            _logger.LogWarning(exception, "Remote Client restart failed. GatewayId={GatewayId}", site.GatewayId);
        }
        finally
        {
            _isRestartingClient = false;
            RestartClientCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Uses the Web defaults, which read camelCase property names without regard to case. Only
    /// JsonException is caught, so malformed JSON gives null, and so does the JSON literal null.
    /// </summary>
    private static ClientUpdateCommandResultDto? TryParseClientUpdateResult(string message)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<ClientUpdateCommandResultDto>(
                message,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records one update outcome per command. It tags the engineer's build, the Client version
    /// before the update and the command ID, with level "info" unless the caller passes another.
    /// </summary>
    private void TrackClientUpdateResult(
        SiteStatusDto site,
        PelroTro.Protocol.Commands.DeviceCommandDto command,
        string outcome,
        string message,
        string level = "info")
    {
        _diagnostics.Track(
            "client.update_result",
            message,
            level,
            "master",
            null,
            site.SiteId.ToString(),
            site.GatewayId,
            null,
            new Dictionary<string, object?>
            {
                ["engineerVersion"] = BuildVersion.Current,
                ["clientVersionBefore"] = site.AgentVersion,
                ["commandId"] = command.CommandId
            },
            "behavior",
            null,
            outcome,
            null);
    }
}
