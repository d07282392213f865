/*
 * Builds the status and diagnostics text for the main view model and runs the connection teardown
 * and password-retry steps. UpdateOverlayDiagnostics and the health check write their results into
 * the shared Statuses rows through SetStatusValue. StopConnectionCoreAsync shuts down the packet
 * pump, relay, extra routes, L3 adapter and control-plane session in that order, with each step
 * wrapped by RunWithTimeoutAsync so a failure or timeout is logged and the next step still runs.
 * ConnectSessionWithAccessPasswordRetryAsync derives a password proof, reprompts after an
 * Unauthorized reply and saves or removes the stored password to match. Static CIDR helpers check
 * whether a published subnet overlaps a local IPv4 address.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Transport.Commands;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Relay;
using PelroTro.Transport.Sessions;
using PelroTro.Protocol.Commands;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroTro.Core.Sessions;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel : ObservableObject
{
    /// <summary>
    /// Result of DiagnoseLocalRouteConflict: a conflict flag, a short message for the user and a
    /// details string that lists the overlapping interfaces.
    /// </summary>
    private sealed record RouteDiagnostic(bool HasConflict, string UserMessage, string Details);

    /// <summary>
    /// Reads the shared overlay counters, raises or clears the no-replies warning, then rebuilds
    /// the multi-line diagnostics text and two status rows.
    /// </summary>
    private void UpdateOverlayDiagnostics()
    {
        var snapshot = _overlayDiagnostics.Snapshot;

        // The warning is raised only while connected, with more than 10 packets sent and none
        // received. For example, 11 sent and 0 received raises it, and the snapshot is read again
        // so the text below shows the new warning.
        if (_isConnected && snapshot.MasterSentPackets > 10 && snapshot.MasterReceivedPackets == 0)
        {
            _overlayDiagnostics.RecordOverlayWarning(NoGatewayRepliesWarning);
            snapshot = _overlayDiagnostics.Snapshot;
        }
        else if (snapshot.MasterReceivedPackets > 0)
        {
            // Any received packet clears the warning, whether or not a connection is active.
            _overlayDiagnostics.ClearOverlayWarning(NoGatewayRepliesWarning);
            snapshot = _overlayDiagnostics.Snapshot;
        }

        // Transport loss is dropped minus policy-filtered, clamped at zero, so filtered packets
        // are not counted as loss. For example, 7 dropped and 3 filtered shows 4. When there has
        // been no reconnect, "нет" is shown in place of the timestamp.
        OverlayDiagnosticsText =
            $"Master packets: sent {snapshot.MasterSentPackets} ({FormatBytes(snapshot.MasterSentBytes)}, {FormatBytesPerSecond(snapshot.MasterSendBytesPerSecond)}), received {snapshot.MasterReceivedPackets} ({FormatBytes(snapshot.MasterReceivedBytes)}, {FormatBytesPerSecond(snapshot.MasterReceiveBytesPerSecond)}), transport dropped {Math.Max(0, snapshot.MasterDroppedPackets - snapshot.MasterFilteredPackets)}, policy filtered {snapshot.MasterFilteredPackets}\n" +
            $"Fresh packet age: Client -> Master last/avg {snapshot.LastGatewayToMasterLatencyMs:F0}/{snapshot.AverageGatewayToMasterLatencyMs:F0} ms\n" +
            $"Transport reconnects: {snapshot.TransportReconnects}, last {snapshot.LastTransportReconnectUtc?.ToString("O") ?? "нет"}\n" +
            $"TCP Client: active flows {snapshot.ActiveTcpFlows}, client -> LAN {FormatBytes(snapshot.TcpClientBytes)} ({FormatBytesPerSecond(snapshot.TcpClientBytesPerSecond)}), LAN -> client {FormatBytes(snapshot.TcpLanBytes)} ({FormatBytesPerSecond(snapshot.TcpLanBytesPerSecond)})\n" +
            $"TCP retransmit: {snapshot.TcpRetransmits}, pending responses {snapshot.TcpPendingResponses}, dropped responses {snapshot.TcpDroppedResponses}, unknown flows {snapshot.TcpUnknownFlows}\n" +
            $"Last TCP flow: {snapshot.LastTcpFlowSummary}\n" +
            $"Last drop reason: {snapshot.LastDropReason}\n" +
            $"Status: {snapshot.MasterStatus}\n" +
            $"Warning: {snapshot.LastWarning}";

        // SetStatusValue does nothing when no row has this name, so these labels must match the
        // names used to create Statuses.
        SetStatusValue("TCP flows", $"{snapshot.ActiveTcpFlows}, retransmit {snapshot.TcpRetransmits}");
        SetStatusValue("Пакеты", $"out {snapshot.MasterSentPackets}, in {snapshot.MasterReceivedPackets}, loss {Math.Max(0, snapshot.MasterDroppedPackets - snapshot.MasterFilteredPackets)}, filtered {snapshot.MasterFilteredPackets}");
    }

    /// <summary>
    /// Checks the control plane at most once every 5 seconds and lets only one check run at a time.
    /// Both fields are set before the await, so calls that arrive while a check is pending return
    /// at once. The next-allowed time is counted from the start of the check, not its end.
    /// </summary>
    private async Task CheckConnectionHealthAsync()
    {
        if (_isCheckingConnectionHealth)
            return;

        if (DateTimeOffset.UtcNow < _nextHealthCheckAt)
            return;

        _isCheckingConnectionHealth = true;
        _nextHealthCheckAt = DateTimeOffset.UtcNow.AddSeconds(5);

        try
        {
            var health = await _controlPlaneClient.CheckHealthAsync();

            if (health)
            {
                // The "restored" footer appears only on the first success after one or more
                // failures, and the wording depends on whether a connection is active.
                if (_serverHealthFailures > 0)
                {
                    FooterStatus = _isConnected
                        ? "Связь с сервером восстановлена. Подключение продолжает работу."
                        : "Связь с сервером восстановлена.";
                }

                _serverHealthFailures = 0;
                SetStatusValue("Сервер", "доступен");
                return;
            }

            // A false result and an exception both add to the same failure counter, and the row
            // shows the running count. The footer changes only while connected.
            _serverHealthFailures++;
            SetStatusValue("Сервер", $"недоступен ({_serverHealthFailures})");

            if (_isConnected)
            {
                FooterStatus =
                    "Сервер временно недоступен. Master не зависает; канал восстановится после возврата связи или переподключения.";
            }
        }
        catch
        {
            _serverHealthFailures++;

            SetStatusValue("Сервер", $"недоступен ({_serverHealthFailures})");

            if (_isConnected)
            {
                FooterStatus =
                    "Плохая связь с сервером. Интерфейс работает, можно отключиться или дождаться восстановления.";
            }
        }
        finally
        {
            // Clearing the guard in finally lets the next check run even after an exception.
            _isCheckingConnectionHealth = false;
        }
    }

    /// <summary>
    /// Tears the connection down in a fixed order. RunWithTimeoutAsync catches and logs every
    /// exception, so each later step runs even if an earlier one fails or times out, and this
    /// method itself does not throw from those steps.
    /// </summary>
    private async Task StopConnectionCoreAsync(string reason)
    {
        _logger.LogInformation("Stopping Master connection. Reason={Reason}", reason);

        await RunWithTimeoutAsync(
            "остановка packet pump",
            _ => _overlayPacketPump.StopAsync(),
            TimeSpan.FromSeconds(3));

        await RunWithTimeoutAsync(
            "остановка relay",
            _ => _relayTransport.StopAsync(default),
            TimeSpan.FromSeconds(2));

        // Loops over a copy of the active routes, and each removal has its own 3-second limit.
        foreach (var route in _activeExtraRoutes.ToArray())
        {
            await RunWithTimeoutAsync(
                $"удаление маршрута {route}",
                token => _routeManager.RemoveRouteAsync(route, token),
                TimeSpan.FromSeconds(3));
        }

        // The list is cleared whether or not each removal succeeded.
        _activeExtraRoutes.Clear();

        await RunWithTimeoutAsync(
            "остановка L3-адаптера",
            token => _tunnelAdapter.StopAsync(token),
            TimeSpan.FromSeconds(5));

        await RunWithTimeoutAsync(
            "закрытие control-plane сессии",
            token => _sessionManager.DisconnectAsync(token),
            TimeSpan.FromSeconds(3));

        _logger.LogInformation("Master connection stop sequence finished. Reason={Reason}", reason);
    }

    /// <summary>
    /// Asks the selected site's gateway to restore its client profile, but only if a site is
    /// selected and online. The command id is a fresh GUID in "N" format, which is 32 hex digits
    /// with no hyphens. A failure to enqueue is logged and not rethrown.
    /// </summary>
    private async Task QueueClientProfileRestoreAsync(string reason)
    {
        var site = SelectedSite;
        if (site is null || !site.IsOnline)
            return;

        try
        {
            await _commandAgentClient.EnqueueAsync(new DeviceCommandDto(
                Guid.NewGuid().ToString("N"),
                site.GatewayId,
                DeviceCommandType.RestoreClientProfile,
                DateTimeOffset.UtcNow,
                new Dictionary<string, string>
                {
                    ["ownerMasterDeviceId"] = _identity.DeviceId,
                    ["reason"] = reason,
                }));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Client profile restore command could not be queued. GatewayId={GatewayId}; Reason={Reason}",
                site.GatewayId,
                reason);
        }
    }

    /// <summary>
    /// Runs one step with a token that cancels after the given timeout. A cancellation caused by
    /// this token is logged as a timeout, and any other exception, including a cancellation from
    /// another source, is logged as a failure. Nothing is rethrown.
    /// </summary>
    private async Task RunWithTimeoutAsync(
        string operationName,
        Func<CancellationToken, Task> operation,
        TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);

        try
        {
            await operation(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Master connection stop operation reached its timeout and was cancelled. Operation={Operation}; TimeoutMs={TimeoutMs}",
                operationName,
                timeout.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Master connection stop operation failed. Operation={Operation}",
                operationName);
        }
    }

    /// <summary>
    /// Shows the adapter's status and message in its row. If the query fails, the row shows the
    /// exception message instead.
    /// </summary>
    private async Task RefreshTunnelAdapterStatusAsync()
    {
        try
        {
            var status = await _tunnelAdapter.GetStatusAsync();
            SetStatusValue("L3-адаптер", $"{status.Status}: {status.Message}");
        }
        catch (Exception ex)
        {
            SetStatusValue("L3-адаптер", $"ошибка: {ex.Message}");
        }
    }

    private void SetStatusValue(string name, string value)
    {
        var item = Statuses.FirstOrDefault(item => item.Name == name);
        if (item is not null)
            item.Value = value;
    }

    private static RouteDiagnostic DiagnoseLocalRouteConflict(string publishedSubnet)
    {
        // Unparsable input is reported as no conflict, and the bad value goes into the details.
        if (!TryParseCidr(publishedSubnet, out var network, out var prefixLength))
            return new RouteDiagnostic(false, "подсеть объекта не распознана", $"Invalid CIDR: {publishedSubnet}");

        var overlaps = new List<string>();
        foreach (var network_interface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network_interface.OperationalStatus != OperationalStatus.Up)
                continue;

            foreach (var address in network_interface.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                var local = ToUInt32(address.Address);
                if (IsInSubnet(local, network, prefixLength))
                    overlaps.Add($"{network_interface.Name} {address.Address}");
            }
        }

        if (overlaps.Count == 0)
            return new RouteDiagnostic(false, "конфликтов локальной сети не найдено", "нет");

        var details = string.Join("; ", overlaps);
        return new RouteDiagnostic(true, "возможен конфликт локальной и удалённой подсети", details);
    }

    private static bool TryParseCidr(string cidr, out uint network, out int prefixLength)
    {
        network = 0;
        prefixLength = 0;
        var parts = cidr.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork || !int.TryParse(parts[1], out prefixLength) || prefixLength is < 0 or > 32)
            return false;

        network = ToUInt32(address) & PrefixToMask(prefixLength);
        return true;
    }

    /// <summary>
    /// Masks the address with the prefix and compares it to the already masked network.
    /// </summary>
    private static bool IsInSubnet(uint address, uint network, int prefixLength) => (address & PrefixToMask(prefixLength)) == network;
    /// <summary>
    /// Subtraction binds tighter than the shift, so this is MaxValue shifted by 32 minus the
    /// prefix; 24 gives 0xFFFFFF00. Prefix 0 is handled separately because C# masks a uint shift
    /// count to 5 bits, so a shift by 32 would leave all ones.
    /// </summary>
    private static uint PrefixToMask(int prefixLength) => prefixLength == 0 ? 0 : uint.MaxValue << 32 - prefixLength;
    private static uint ToUInt32(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }


    /// <summary>
    /// Gives user text for the three known policies, and any other value shows its enum name.
    /// </summary>
    private static string FormatCommandPolicy(CommandExecutionPolicy policy) => policy switch
    {
        CommandExecutionPolicy.Forbidden => "запрещено",
        CommandExecutionPolicy.Confirm => "с подтверждением",
        CommandExecutionPolicy.Unattended => "автоматически",
        _ => policy.ToString()
    };

    private sealed record ConnectionPreflightResult(bool CanConnect, string Summary, string BlockingReason);
    private sealed record TargetVerificationResult(bool IsConfigured, bool Verified, string Target, string Message);
    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "gw-01 a" becomes "GW01A". Null,
    /// empty or whitespace input gives an empty string.
    /// </summary>
    private static string NormalizeSearchValue(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// Uses 1024-based thresholds: 1536 gives "1.5 KB". Values of a gigabyte or more still show in
    /// MB. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1024.0 / 1024.0:F1} MB";
    }

    /// <summary>
    /// Negative rates become 0 and fractions are truncated before formatting.
    /// </summary>
    private static string FormatBytesPerSecond(double bytesPerSecond)
        => FormatBytes((long)Math.Max(0, bytesPerSecond)) + "/s";

    /// <summary>
    /// Shows the password dialog modally, over the main window when one is open. Returns null
    /// unless the dialog result is true.
    /// </summary>
    private ClientAccessPasswordEntry? PromptForClientAccessPassword(
        SiteItemViewModel site,
        string? errorMessage = null,
        bool rememberPassword = false)
    {
        var passwordWindow = new ClientAccessPasswordWindow(
            site.Name,
            site.GatewayDisplayId,
            errorMessage,
            rememberPassword);
        var owner = System.Windows.Application.Current?.Windows
            .OfType<MainWindow>()
            .FirstOrDefault();

        var accepted = owner is null
            ? passwordWindow.ShowDialog()
            : owner.ShowDialogWithBackdrop(passwordWindow);

        return accepted == true
            ? new ClientAccessPasswordEntry(passwordWindow.Password, passwordWindow.RememberPassword)
            : null;
    }

    /// <summary>
    /// Retries the session connect only when the site requires a password and the server answers
    /// Unauthorized; other exceptions go straight to the caller. The third rejection throws instead
    /// of prompting again. For example, if a saved password is rejected, the count becomes 1, the
    /// saved copy is removed and the prompt asks for the current password with "remember"
    /// preselected.
    /// </summary>
    private async Task<RemoteAccessSession> ConnectSessionWithAccessPasswordRetryAsync(
        SiteItemViewModel site,
        ClientAccessPasswordEntry? passwordEntry,
        CancellationToken cancellationToken)
    {
        var rejectedPasswords = 0;

        while (true)
        {
            try
            {
                // The proof is derived again on every pass because passwordEntry is replaced after
                // each rejection.
                var clientPasswordProof = DeriveClientAccessPasswordProof(site, passwordEntry);
                var session = await _sessionManager.ConnectAsync(
                    site.Id,
                    site.GatewayId,
                    Login,
                    clientPasswordProof,
                    cancellationToken);
                // The password is saved or removed only after the server accepts the session.
                PersistAcceptedClientPassword(site.GatewayId, passwordEntry);
                return session;
            }
            catch (HttpRequestException ex)
                when (site.RequiresAccessPassword && ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                rejectedPasswords++;
                TryRemoveSavedClientPassword(site.GatewayId);

                if (rejectedPasswords >= 3)
                {
                    throw new InvalidOperationException(
                        "Пароль Client неверен. Подключение остановлено после трёх попыток, чтобы не заблокировать доступ.",
                        ex);
                }

                // Whether the rejected entry had been remembered decides the prompt message and
                // whether "remember" starts checked.
                var wasSaved = passwordEntry?.Remember == true;
                passwordEntry = PromptForClientAccessPassword(
                    site,
                    wasSaved
                        ? "Сохранённый пароль не подошёл. Введите актуальный пароль."
                        : "Пароль неверный. Введите пароль ещё раз.",
                    wasSaved);

                // Cancelling the prompt ends the loop with an exception, not a retry.
                if (passwordEntry is null)
                    throw new InvalidOperationException("Подключение отменено: пароль Client не введён.");

                // The telemetry event is recorded only after the user submits a new password, just
                // before the next attempt.
                _diagnostics.Track(
                    "ui.client_password_prompted",
                    "Client access password requested after rejection",
                    "warning",
                    "master",
                    null,
                    site.Id.ToString(),
                    site.GatewayId,
                    null,
                    null,
                    "behavior",
                    null,
                    "retry_submitted",
                    _currentAttemptId);
            }
        }
    }

    /// <summary>
    /// With no entry there is no proof. Otherwise the verifier is derived from the password using
    /// the site's salt and iteration count, so these must match what the gateway stores.
    /// </summary>
    private static string? DeriveClientAccessPasswordProof(
        SiteItemViewModel site,
        ClientAccessPasswordEntry? passwordEntry)
    {
        return passwordEntry is null
            ? null
            : PelroTro.Transport.Configuration.GatewayAccessPolicyStore.DeriveVerifier(
                passwordEntry.Password,
                site.AccessPasswordSalt,
                site.AccessPasswordIterations);
    }

    /// <summary>
    /// An entry that is not marked "remember" removes any stored password, so an older saved value
    /// does not stay behind.
    /// </summary>
    private void PersistAcceptedClientPassword(string gatewayId, ClientAccessPasswordEntry? passwordEntry)
    {
        if (passwordEntry is null)
            return;

        if (!passwordEntry.Remember)
        {
            TryRemoveSavedClientPassword(gatewayId);
            return;
        }

        try
        {
            // Only IO, access and cryptography errors are swallowed here; other exceptions still
            // reach the caller.
            _clientAccessPasswordStore.Save(gatewayId, passwordEntry.Password);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // The secure storage failure must not fail an already accepted connection.
            _logger.LogWarning(
                ex,
                "Accepted Client password could not be saved securely. GatewayId={GatewayId}",
                gatewayId);
        }
    }

    /// <summary>
    /// Only IO and access errors are logged and swallowed; other exceptions propagate.
    /// </summary>
    private void TryRemoveSavedClientPassword(string gatewayId)
    {
        try
        {
            _clientAccessPasswordStore.Remove(gatewayId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                ex,
                "Saved Client password could not be removed. GatewayId={GatewayId}",
                gatewayId);
        }
    }

    /// <summary>
    /// Keeps the error code, operation and metadata of network-configuration exceptions. Any other
    /// exception becomes a code equal to its short type name, with stage "connect" and its full
    /// type name in the metadata.
    /// </summary>
    private static ConnectionFailureDescription DescribeConnectionFailure(Exception exception)
    {
        if (exception is PowerShellNetworkConfigurationException networkException)
        {
            return new ConnectionFailureDescription(
                networkException.ErrorCode,
                networkException.Operation,
                networkException.Metadata);
        }

        return new ConnectionFailureDescription(
            exception.GetType().Name,
            "connect",
            new Dictionary<string, object?>
            {
                ["stage"] = "connect",
                ["exceptionType"] = exception.GetType().FullName,
            });
    }
}
