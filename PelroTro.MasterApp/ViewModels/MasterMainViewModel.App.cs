/*
 * Builds the master's list of remote Client sites from the control-plane server, keeping only
 * sites that have a saved local connection profile, then filtering and sorting them into Sites. It
 * also writes edits to the selected site's profile, serialises connect and disconnect, and runs
 * diagnostics: ping, diagnostics bundles, waiting for Client transport readiness, and a connection
 * preflight. Refresh is guarded by the _isRefreshing and _isConnecting flags. Connect and
 * disconnect share _connectionLifecycleGate and _connectionAttemptCts, which lets a disconnect
 * cancel a connect attempt that is still running. Diagnostics bundles go into
 * _diagnosticBundleUploadQueue for upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelroTro.MasterApp.Connections;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Diagnostics;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.ControlPlane;
using PelroTro.Protocol.Control;
using Microsoft.Extensions.Logging;
using PelroTro.Windows.Networking;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel : ObservableObject
{
    /// <summary>
    /// Returns without doing anything while a connect is in progress or another refresh is running.
    /// A null preferredGatewayId falls back to the current selection, so a plain refresh keeps the
    /// same site selected.
    /// </summary>
    private async Task LoadSitesAsync(string? preferredGatewayId = null)
    {
        if (_isConnecting)
            return;

        if (_isRefreshing)
        {
            return;
        }

        _isRefreshing = true;
        try
        {
            // The sites request runs even when the health check reports false. An exception from
            // either call goes to the catch, which marks the server unavailable.
            var healthOk = await _controlPlaneClient.CheckHealthAsync();
            SetStatusValue("Сервер", healthOk ? "доступен" : "недоступен");

            var serverSites = await _controlPlaneClient.GetSitesAsync();
            ApplySites(serverSites, preferredGatewayId ?? SelectedSite?.GatewayId);
            FooterStatus = $"Список подключений обновлён: {Sites.Count}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load sites.");
            SetStatusValue("Сервер", "недоступен");
            FooterStatus = "Не удалось обновить объекты: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed refresh does not block later refreshes.
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Skips the health call and treats a successful sites request as proof the server is
    /// available. On failure it marks the server unavailable and rethrows, so the caller handles
    /// the error.
    /// </summary>
    private async Task<IReadOnlyList<SiteStatusDto>> LoadServerSitesAsync()
    {
        try
        {
            var serverSites = await _controlPlaneClient.GetSitesAsync();
            SetStatusValue("Сервер", "доступен");
            return serverSites;
        }
        catch
        {
            SetStatusValue("Сервер", "недоступен");
            throw;
        }
    }

    /// <summary>
    /// A server site is shown only if it is not this computer, the policy counts it as a
    /// connectable client, a saved profile has the same gateway id (ignoring case) and it passes
    /// the current filter. Sort order is online first, then the selected site, then the most recent
    /// activity time, then name.
    /// </summary>
    private void ApplySites(IReadOnlyList<SiteStatusDto> serverSites, string? preferredGatewayId = null)
    {
        var selectedGatewayId = preferredGatewayId ?? SelectedSite?.GatewayId;
        // Profiles with a blank gateway id are dropped because they cannot match any site. Two
        // profiles whose ids are equal ignoring case make ToDictionary throw, and the refresh then
        // fails.
        var profiles = _connectionStore.Load()
            .Where(profile => !string.IsNullOrWhiteSpace(profile.GatewayId))
            .ToDictionary(profile => profile.GatewayId, StringComparer.OrdinalIgnoreCase);

        var viewModels = serverSites
            .Where(site => !string.Equals(site.GatewayId, ThisComputerDeviceId, StringComparison.OrdinalIgnoreCase))
            .Where(RemoteSiteConnectionPolicy.IsConnectableClient)
            .Where(site => profiles.ContainsKey(site.GatewayId))
            .Select(site => CreateSiteItem(site, profiles[site.GatewayId]))
            .Where(PassesConnectionFilter)
            .OrderByDescending(site => site.IsOnline)
            .ThenByDescending(site => string.Equals(site.GatewayId, selectedGatewayId, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(site => site.LastConnectedAtUtc ?? site.LastOpenedAtUtc ?? site.LastSeenUtc)
            .ThenBy(site => site.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // The existing Sites instance is kept and only its contents are replaced.
        Sites.Clear();
        foreach (var site in viewModels)
            Sites.Add(site);

        // This match is ordinal and case-sensitive, unlike the case-insensitive sort above. If the
        // preferred site was filtered out, the first site is selected; an empty list gives null.
        SelectedSite = selectedGatewayId is null
            ? Sites.FirstOrDefault()
            : Sites.FirstOrDefault(site => site.GatewayId == selectedGatewayId) ?? Sites.FirstOrDefault();
    }

    /// <summary>
    /// Without a profile, the item has no local name, is not a favourite and has no open or connect
    /// timestamps.
    /// </summary>
    private SiteItemViewModel CreateSiteItem(SiteStatusDto site, MasterConnectionProfile? profile = null)
        => new(
            site,
            profile?.LocalName,
            profile?.IsFavorite ?? false,
            profile?.LastOpenedAtUtc,
            profile?.LastConnectedAtUtc,
            ThisComputerDeviceId);

    /// <summary>
    /// All, and any other value, lets every site through.
    /// </summary>
    private bool PassesConnectionFilter(SiteItemViewModel site)
        => ConnectionFilter switch
        {
            ConnectionListFilter.Online => site.IsOnline,
            ConnectionListFilter.Offline => !site.IsOnline,
            ConnectionListFilter.Favorites => site.IsFavorite,
            _ => true
        };

    /// <summary>
    /// The text is trimmed and lower-cased before matching, so " Favorites " selects Favorites;
    /// null or unknown text selects Online. InitializeAsync is started without being awaited to
    /// rebuild the list, so its exceptions are not observed here.
    /// </summary>
    private void SetConnectionFilter(string? filter)
    {
        ConnectionFilter = filter?.Trim().ToLowerInvariant() switch
        {
            "offline" => ConnectionListFilter.Offline,
            "all" => ConnectionListFilter.All,
            "favorites" => ConnectionListFilter.Favorites,
            _ => ConnectionListFilter.Online
        };
        _ = InitializeAsync();
    }

    /// <summary>
    /// The item is flipped first and its new value is copied onto the stored profile. The reload
    /// passes this gateway id to keep the site selected. Under the Favorites filter, removing a
    /// favourite drops the site from the list and selection moves to the first site.
    /// </summary>
    private void ToggleSelectedFavorite()
    {
        if (SelectedSite is null)
            return;

        SelectedSite.IsFavorite = !SelectedSite.IsFavorite;
        // UpsertFromSite returns the stored profile to edit; nothing is persisted until Update is
        // called.
        var profile = _connectionStore.UpsertFromSite(SelectedSite, markConnected: false);
        profile.IsFavorite = SelectedSite.IsFavorite;
        _connectionStore.Update(profile);
        FooterStatus = SelectedSite.IsFavorite
            ? $"{SelectedSite.Name} добавлен в избранное."
            : $"{SelectedSite.Name} удалён из избранного.";
        _ = LoadSitesAsync(SelectedSite.GatewayId);
    }

    /// <summary>
    /// A blank name falls back to ServerName, not to the previous local name. The routes and the
    /// three traffic flags currently in the editor are saved at the same time.
    /// </summary>
    private void SaveSelectedConnectionName()
    {
        if (SelectedSite is null)
            return;

        var localName = string.IsNullOrWhiteSpace(SelectedConnectionName)
            ? SelectedSite.ServerName
            : SelectedConnectionName.Trim();
        SelectedSite.Name = localName;

        var profile = _connectionStore.UpsertFromSite(SelectedSite, markConnected: false);
        profile.LocalName = localName;
        profile.Routes = GetConnectionRouteItems().ToList();
        profile.AllowDiscoveryTraffic = AllowDiscoveryTraffic;
        profile.AllowBroadcastTraffic = AllowBroadcastTraffic;
        profile.AllowMulticastTraffic = AllowMulticastTraffic;
        _connectionStore.Update(profile);
        FooterStatus = "Название сохранено: " + localName + ".";
        _ = LoadSitesAsync(SelectedSite.GatewayId);
    }

    /// <summary>
    /// The site can differ from the selection, but LocalName still comes from
    /// SelectedConnectionName. A blank name falls back to currentSite.Name, which may already be a
    /// local name. Null routes mean the editor's current routes. This method does not reload the
    /// list or update the footer.
    /// </summary>
    private void SaveSelectedConnectionProfile(IReadOnlyList<MasterConnectionRoute>? routes = null, bool markConnected = false, SiteItemViewModel? site = null)
    {
        var currentSite = site ?? SelectedSite;
        if (currentSite is null)
            return;

        var profile = _connectionStore.UpsertFromSite(currentSite, markConnected: markConnected);
        profile.LocalName = string.IsNullOrWhiteSpace(SelectedConnectionName) ? currentSite.Name : SelectedConnectionName.Trim();
        profile.Routes = (routes ?? GetConnectionRouteItems()).ToList();
        profile.AllowDiscoveryTraffic = AllowDiscoveryTraffic;
        profile.AllowBroadcastTraffic = AllowBroadcastTraffic;
        profile.AllowMulticastTraffic = AllowMulticastTraffic;
        _connectionStore.Update(profile);
    }

    /// <summary>
    /// Saves the same fields as SaveSelectedConnectionProfile. A failure from the store is logged
    /// and shown in the footer instead of being thrown.
    /// </summary>
    private void SaveDiscoveryTrafficPreference()
    {
        if (SelectedSite is null)
            return;

        try
        {
            var profile = _connectionStore.UpsertFromSite(SelectedSite, markConnected: false);
            profile.LocalName = string.IsNullOrWhiteSpace(SelectedConnectionName)
                ? SelectedSite.Name
                : SelectedConnectionName.Trim();
            profile.Routes = GetConnectionRouteItems().ToList();
            profile.AllowDiscoveryTraffic = AllowDiscoveryTraffic;
            profile.AllowBroadcastTraffic = AllowBroadcastTraffic;
            profile.AllowMulticastTraffic = AllowMulticastTraffic;
            _connectionStore.Update(profile);
            _logger.LogInformation(
                "Discovery traffic preference saved. GatewayId={GatewayId}; Broadcast={Broadcast}; Multicast={Multicast}; Routes={Routes}",
                SelectedSite.GatewayId,
                AllowBroadcastTraffic,
                AllowMulticastTraffic,
                string.Join(", ", profile.Routes.Select(route => route.Destination)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Discovery traffic preference could not be saved. GatewayId={GatewayId}", SelectedSite.GatewayId);
            FooterStatus = "Не удалось сохранить настройку поиска устройств: " + ex.Message;
        }
    }

    /// <summary>
    /// WaitAsync(0) takes the gate only if it is free right now. A click during a disconnect or
    /// another connect is therefore dropped instead of being queued.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (SelectedSite is null || _isConnecting || _isConnected)
            return;
        if (!await _connectionLifecycleGate.WaitAsync(0))
            return;

        using var attemptCts = new CancellationTokenSource();
        try
        {
            // Stored in the field so DisconnectAsync can cancel this attempt while
            // ConnectCoreAsync is running.
            _connectionAttemptCts = attemptCts;
            BlockConnectFor(TimeSpan.FromSeconds(2));
            await ConnectCoreAsync(attemptCts.Token);
        }
        finally
        {
            // Cleared only if the field still holds this attempt's source, and before the gate is
            // released. The using statement disposes the source after this finally block runs.
            if (ReferenceEquals(_connectionAttemptCts, attemptCts))
                _connectionAttemptCts = null;
            _connectionLifecycleGate.Release();
        }
    }

    private async Task DisconnectAsync()
    {
        // Cancels first, then waits with no timeout. Waiting first would block until the whole
        // connect attempt finished, because the attempt holds the gate.
        _connectionAttemptCts?.Cancel();
        await _connectionLifecycleGate.WaitAsync();
        try
        {
            SetConnectionOperationActive(true);
            NotifyConnectionCommands();
            await DisconnectCoreAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Disconnect failed.");
            LastError = ex.Message;
            FooterStatus = "Отключение завершилось с ошибкой: " + ex.Message;
        }
        finally
        {
            SetConnectionOperationActive(false);
            NotifyConnectionCommands();
            _connectionLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Sends four pings one after another with a 1500 ms timeout each, so a fully unreachable host
    /// takes about 6 s.
    /// </summary>
    private async Task PingFromMasterAsync()
    {
        if (string.IsNullOrWhiteSpace(DiagnosticTarget))
        {
            DiagnosticResult = "Введите IP адрес.";
            return;
        }

        try
        {
            using var ping = new Ping();
            var replies = new List<PingReply>();
            for (var i = 0; i < 4; i++)
                replies.Add(await ping.SendPingAsync(DiagnosticTarget, 1500));

            // Only successful replies count. For example, replies of 10, 20 and 31 ms plus one
            // timeout give 3/4 with 10/20/31: the average 20.33 is truncated to 20.
            var successful = replies.Where(reply => reply.Status == IPStatus.Success).ToArray();
            DiagnosticResult = successful.Length > 0
                ? $"Ping с Master до {DiagnosticTarget}: получено {successful.Length}/4, min/avg/max {successful.Min(r => r.RoundtripTime)}/{(long)successful.Average(r => r.RoundtripTime)}/{successful.Max(r => r.RoundtripTime)} мс."
                : $"Ping с Master до {DiagnosticTarget}: нет ответов.";
        }
        catch (Exception ex)
        {
            // Exceptions such as an unresolvable host name end up here rather than as failed
            // replies.
            DiagnosticResult = "Ping с Master не выполнен: " + ex.Message;
        }
    }

    /// <summary>
    /// The "нет" placeholder for CurrentSessionId is sent as a null session id. The archive path is
    /// queued for upload and recorded in the tracked event.
    /// </summary>
    private async Task CollectDiagnosticsBundleAsync()
    {
        try
        {
            var result = await _diagnosticsBundleService.CreateBundleAsync(new DiagnosticsBundleRequest(
                Role: "master",
                DisplayId: ThisComputerDisplayId,
                NodeId: ThisComputerDeviceId,
                AppRunId: AppRunId,
                SessionId: CurrentSessionId == "нет" ? null : CurrentSessionId,
                AppVersion: CurrentVersion,
                Reason: "manual_report_requested",
                AttemptId: _currentAttemptId));

            DiagnosticsBundleResult = $"Архив диагностики готов: {result.FilePath} ({FormatBytes(result.SizeBytes)}).";
            _diagnosticBundleUploadQueue.Enqueue(result.FilePath);
            SyncDiagnosticTransferStatus();
            FooterStatus = "Диагностический архив собран.";
            _diagnostics.Track("manual_report_requested", "Manual diagnostics bundle collected", "info", "master", CurrentSessionId == "нет" ? null : CurrentSessionId, null, null, null, new Dictionary<string, object?> { ["bundle"] = result.FilePath }, attemptId: _currentAttemptId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Diagnostics bundle collection failed.");
            DiagnosticsBundleResult = "Не удалось собрать диагностику: " + ex.Message;
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Needs at least one of sessionId and attemptId. Failures are only logged and never reach the
    /// UI.
    /// </summary>
    private async Task QueueSessionDiagnosticsAsync(string? sessionId, string? attemptId, string reason)
    {
        if (string.IsNullOrWhiteSpace(sessionId) && string.IsNullOrWhiteSpace(attemptId))
            return;

        try
        {
            var result = await _diagnosticsBundleService.CreateBundleAsync(new DiagnosticsBundleRequest(
                Role: "master",
                DisplayId: ThisComputerDisplayId,
                NodeId: ThisComputerDeviceId,
                AppRunId: AppRunId,
                SessionId: sessionId,
                AppVersion: CurrentVersion,
                Reason: reason,
                AttemptId: attemptId));
            _diagnosticBundleUploadQueue.Enqueue(result.FilePath);
            _logger.LogInformation("Connection diagnostics queued for idle upload. SessionId={SessionId}; AttemptId={AttemptId}; Path={Path}", sessionId, attemptId, result.FilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to queue connection diagnostics. SessionId={SessionId}; AttemptId={AttemptId}", sessionId, attemptId);
        }
    }

    /// <summary>
    /// Polls up to 15 times, waiting 2 s before each poll. The first check is at 2 s and the last
    /// at about 30 s, which matches the timeout message.
    /// </summary>
    private async Task<SiteStatusDto> WaitForClientTransportReadyAsync(string gatewayId, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 15; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            var sites = await _controlPlaneClient.GetSitesAsync(cancellationToken);
            var site = sites.FirstOrDefault(item => item.GatewayId == gatewayId);
            // Both "Ready" and "Fallback" count as ready. The gateway id match is ordinal and
            // case-sensitive.
            if (site is not null
                && (site.NetworkStatus == "Ready"
                    || site.NetworkStatus == "Fallback"))
            {
                return site;
            }

            // Stops early only for an error that requires a reboot. Other errors, or a site
            // missing from the list, keep polling. Cancellation surfaces from the delay or from
            // the request.
            if (site is { NetworkStatus: "Error", NetworkRequiresReboot: true })
                throw new InvalidOperationException(site.NetworkErrorCode + ": " + site.NetworkErrorMessage);
        }

        throw new TimeoutException("Client не подтвердил готовность сетевого транспорта за 30 секунд. Перезапустите Client и повторите подключение.");
    }

    private async Task RunPreflightFromUiAsync()
    {
        if (SelectedSite is null)
        {
            ConnectionPreflightSummary = "Сначала выберите Client.";
            return;
        }

        // Uses the first route from the editor, or the site's published subnet when there are no
        // routes.
        var subnet = GetConnectionRoutes().FirstOrDefault() ?? SelectedSite.PublishedSubnet;
        var preflight = await RunConnectionPreflightAsync(subnet, SelectedSite);
        ConnectionPreflightSummary = preflight.Summary;
        FooterStatus = preflight.CanConnect
            ? "Проверка готовности завершена: подключение можно запускать."
            : "Проверка готовности: " + preflight.BlockingReason;

        System.Windows.MessageBox.Show(
            preflight.Summary,
            preflight.CanConnect ? "PelroTro: подключение готово" : "PelroTro: найдены проблемы",
            System.Windows.MessageBoxButton.OK,
            preflight.CanConnect ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Collects readable check lines and blocking reasons; the site can be connected only when no
    /// blocking reason was added. The stopwatch covers the health call even when it throws.
    /// </summary>
    private async Task<ConnectionPreflightResult> RunConnectionPreflightAsync(string? subnet, SiteItemViewModel site, CancellationToken cancellationToken = default, string? attemptId = null)
    {
        var checks = new List<string>();
        var blocking = new List<string>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var serverAvailable = false;

        try
        {
            serverAvailable = await _controlPlaneClient.CheckHealthAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // If the health call throws, this line is already present, and the check below stops a
            // second "Сервер:" line from being added.
            checks.Add("Сервер: ошибка проверки (" + ex.Message + ")");
        }
        sw.Stop();
        if (serverAvailable)
            checks.Add($"Сервер: доступен, {sw.ElapsedMilliseconds} мс");
        else
        {
            blocking.Add("нет связи с PelroTro Server");
            if (!checks.Any(item => item.StartsWith("Сервер:", StringComparison.Ordinal)))
                checks.Add("Сервер: недоступен");
        }

        if (site.IsOnline)
            checks.Add($"Client: онлайн, последняя связь {site.LastSeenUtc:HH:mm:ss} UTC");
        else
        {
            checks.Add("Client: офлайн");
            blocking.Add("Client не в сети");
        }

        // A conflict with a local route is always listed, but it blocks only when the overlap
        // policy's BlocksPreflight says so.
        var route = DiagnoseLocalRouteConflict(subnet);
        var routeOverlapPolicy = PelroTro.Core.Routing.LocalRouteOverlapPolicy.Evaluate(route.HasConflict);
        checks.Add(route.HasConflict
            ? $"Маршрут {subnet}: совпадает с локальной сетью ({route.Details}); подключение разрешено, приоритет PelroTro L3 будет проверен"
            : "Маршрут " + subnet + ": конфликтов не найдено");

        if (routeOverlapPolicy.BlocksPreflight)
            blocking.Add("маршрут " + subnet + " нельзя безопасно направить через PelroTro L3: " + route.Details);

        try
        {
            // An adapter that reports itself unavailable, or that throws during the check, adds a
            // blocking reason.
            var status = await _tunnelAdapter.GetStatusAsync(cancellationToken);
            checks.Add("L3-адаптер: " + status.Status + ", " + status.Message);
            if (!status.IsAvailable)
                blocking.Add("L3-адаптер не готов: " + (status.Message ?? status.Status));
        }
        catch (Exception ex)
        {
            checks.Add("L3-адаптер: ошибка проверки (" + ex.Message + ")");
            blocking.Add("не удалось проверить L3-адаптер");
        }

        var summary = string.Join(Environment.NewLine, checks.Select(item => "• " + item));
        if (route.HasConflict)
            summary += Environment.NewLine
                + "• PelroTro установит маршрут через L3-адаптер с более высоким приоритетом и продолжит только после его проверки. На время сессии локальные устройства из совпадающей подсети могут быть недоступны.";

        // Each preflight run is tracked with its check lines, blocking reasons, server latency and
        // route policy, whether it passed or not.
        _diagnostics.Track("connection.preflight", blocking.Count == 0 ? "Connection preflight passed" : "Connection preflight blocked", blocking.Count == 0 ? "info" : "warning", "master", targetDeviceId: site.Id.ToString(), gatewayId: site.GatewayId, attributes: new Dictionary<string, object?> { ["subnet"] = subnet, ["serverLatencyMs"] = sw.ElapsedMilliseconds, ["routeConflict"] = route.HasConflict, ["routeConflictPolicy"] = routeOverlapPolicy.PolicyName, ["requiresPreferredTunnelRoute"] = routeOverlapPolicy.RequiresPreferredTunnelRoute, ["checks"] = checks.ToArray(), ["blocking"] = blocking.ToArray() }, attemptId: attemptId);
        // BlockingReason joins the reasons with "; " and is an empty string when nothing blocks.
        return new ConnectionPreflightResult(blocking.Count == 0, summary, string.Join("; ", blocking));
    }
}
