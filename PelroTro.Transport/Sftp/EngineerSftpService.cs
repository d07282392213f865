/*
 * Opens an SFTP session to a remote gateway for the currently connected session. It asks the
 * tunnel API for a channel bound to a freshly generated RSA key, polls until the channel is ready,
 * and checks that the returned channel matches this session, gateway and key. It then opens the
 * "master" transport socket and hands it to EngineerSftpConnection for the SSH handshake. The
 * session manager's current session is re-checked between awaits, so switching client aborts
 * setup. On failure, a half-built channel is torn down, module health is updated, and the error is
 * either rewrapped as transient or rethrown unchanged.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using PelroTro.Core.Identity;
using PelroTro.Core.Sessions;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.Sessions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PelroTro.Transport.Sftp;

public sealed class EngineerSftpService
{
    private readonly SftpTunnelApi api;
    private readonly ISessionManager sessions;
    private readonly ILogger<EngineerSftpService>? logger;
    private readonly LocalGatewayGuard? localGatewayGuard;
    /// <summary>
    /// Connect-path health: Recovered after a successful handshake, Failed only when the failure
    /// was not caused by the caller's cancellation or by the session no longer being current.
    /// </summary>
    private readonly ModuleHealth _connectHealth;

    public EngineerSftpService(
        SftpTunnelApi api,
        ISessionManager sessions,
        ILogger<EngineerSftpService>? logger = null,
        LocalGatewayGuard? localGatewayGuard = null,
        IDiagnosticEventSink? diagnostics = null)
    {
        this.api = api;
        this.sessions = sessions;
        this.logger = logger;
        this.localGatewayGuard = localGatewayGuard;
        _connectHealth = new ModuleHealth("SFTP", diagnostics);
    }

    public Task<SftpHostStatus> GetStatusAsync(Guid sessionId, CancellationToken token)
    {
        return api.StatusAsync(sessionId, token);
    }

    public async Task<EngineerSftpConnection> ConnectAsync(Guid sessionId, string gatewayId, CancellationToken token)
    {
        localGatewayGuard?.EnsureRemote(gatewayId);
        EnsureActive(sessionId, gatewayId);
        token.ThrowIfCancellationRequested();
        var status = await GetStatusAsync(sessionId, token).ConfigureAwait(false);
        // Access-disabled is tested before Ready so a revoked permission surfaces as a permission
        // error rather than a generic unavailable-channel one.
        if (SftpHostStatusMessages.IsAccessDisabled(status))
        {
            throw new SftpPermissionRevokedException(status.Message);
        }
        if (!status.Ready)
        {
            throw new SftpChannelUnavailableException(status.Message);
        }

        // A new 3072-bit key pair per connection: the OpenSSH-form public half is registered with
        // the server, and the private half goes through PEM into SSH.NET's PrivateKeyFile for the
        // handshake.
        using var rsa = RSA.Create(3072);
        var parameters = rsa.ExportParameters(false);
        var publicKey = BuildPublicKey(parameters);
        using var privateStream = new MemoryStream(Encoding.ASCII.GetBytes(rsa.ExportRSAPrivateKeyPem()));
        using var privateKey = new PrivateKeyFile(privateStream);
        string? channelId = null;
        EngineerSftpConnection? connection = null;
        // Linked to the caller's token and meant to outlive this method; once the connection is
        // built it is passed to it, otherwise the catch block cancels and disposes it.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var stage = "channel";
        try
        {
            EnsureActive(sessionId, gatewayId);
            var channel = await api.CreateAsync(sessionId, publicKey, lifetime.Token).ConfigureAwait(false);
            channelId = channel.ChannelId;
            using var opening = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The 45-second limit covers readiness polling, transport connect and handshake
            // together, while lifetime keeps running for the open connection.
            opening.CancelAfter(TimeSpan.FromSeconds(45));
            // Polls every 300 ms, re-checking on each pass that the session is still the current
            // one.
            while (!channel.Ready)
            {
                EnsureActive(sessionId, gatewayId);
                await Task.Delay(300, opening.Token).ConfigureAwait(false);
                channel = await api.ChannelAsync(channelId, opening.Token).ConfigureAwait(false);
            }
            // Rejects a channel whose id, registered public key, session or gateway (gateway
            // compared case-insensitively) differs from what was requested.
            if (channel.ChannelId != channelId ||
                channel.ClientPublicKey != publicKey ||
                !Guid.TryParse(channel.SessionId, out var openSession) ||
                openSession != sessionId ||
                !string.Equals(channel.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Сервер вернул канал другого клиента.");
            }
            // The digest arrives as unpadded base64; a 32-byte SHA-256 value is 43 characters, so
            // padding to 44 restores the single '=' the decoder needs, and the length check
            // rejects anything else.
            var fingerprint = Convert.FromBase64String(channel.HostKeySha256.PadRight(44, '='));
            if (fingerprint.Length != 32) throw new IOException("Некорректный ключ SFTP клиента.");
            EnsureActive(sessionId, gatewayId);
            // stage records which step was running so a failure is reported against it.
            stage = "transport";
            var transportSocket = await api.ConnectAsync(channelId, "master", opening.Token).ConfigureAwait(false);
            connection = new EngineerSftpConnection(api, channelId, lifetime, transportSocket, () => EnsureActive(sessionId, gatewayId), logger, sessionId.ToString());
            stage = "handshake";
            await connection.StartAsync(privateKey, fingerprint, opening.Token).ConfigureAwait(false);
            _connectHealth.Recovered();
            return connection;
        }
        catch (Exception error)
        {
            // Полная потеря связи во время ожидания SFTP-канала — это штатный
            // переход «Недоступен / Переподключение», а не проблема модуля.
            if (!token.IsCancellationRequested && IsCurrentConnect(sessionId, gatewayId))
            {
                _connectHealth.Failed(stage, error);
            }
            // Once the connection exists its DisposeAsync handles cleanup; otherwise the token
            // source and any created channel are released here.
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
            else
            {
                lifetime.Cancel();
                lifetime.Dispose();
                if (channelId is not null)
                {
                    try
                    {
                        // Даже если команда пользователя уже отменилась, даём серверу
                        // последний короткий шанс закрыть канал и освободить процесс SSH.
                        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        await api.DeleteAsync(channelId, cleanup.Token).ConfigureAwait(false);
                    }
                    catch (Exception cleanupError)
                    {
                        logger?.LogDebug(cleanupError, "SFTP failed-connect channel cleanup failed: {ChannelId}", channelId);
                    }
                }
            }
            // Only transient errors on a still-current session are rewrapped; every other error is
            // rethrown as-is by the bare throw, keeping its stack trace.
            if (!token.IsCancellationRequested && IsCurrentConnect(sessionId, gatewayId)
                && IsTransientChannelSetupFailure(error))
            {
                // Сетевая/тайм-аут/5xx-ошибка во время поднятия SFTP-канала — штатный
                // переход «Недоступен / Переподключение», а не пользовательская ошибка.
                // Отмена команды пользователя (смена клиента/статуса) — не сообщаем.
                throw new SftpChannelUnavailableException("Файловый канал ещё не готов. Ожидание штатного восстановления.", error);
            }
            throw;
        }
    }

    /// <summary>
    /// True only when a current session exists, is Connected, has this id and targets this gateway
    /// ignoring case.
    /// </summary>
    private bool IsCurrentConnect(Guid sessionId, string gatewayId)
    {
        var current = sessions.CurrentSession;
        return current is not null
            && current.State == SessionState.Connected
            && current.Id == sessionId
            && string.Equals(current.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase);
    }

    private void EnsureActive(Guid sessionId, string gatewayId)
    {
        if (!IsCurrentConnect(sessionId, gatewayId))
        {
            throw new IOException("Сначала подключитесь к выбранному клиенту.");
        }
    }

    /// <summary>Сетевая/тайм-аут/5xx-ошибка во время поднятия SFTP-канала.
    /// Сервер является авторитетным источником прав на файлы, поэтому
    /// причина HTTP 401/403 — устаревший локальный снимок — не считается
    /// штатным окном: повтор с тем же снимком снова не добьётся успеха,
    /// а пользователь должен увидеть отказ и пройти действия по устранению.</summary>
    internal static bool IsTransientChannelSetupFailure(Exception error)
    {
        // Walks the InnerException chain and the first recognised type decides, so an IOException
        // wrapping a SocketException counts as transient, while permission or host-key errors stop
        // the walk with false.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case SftpPermissionRevokedException:
                case SftpHostKeyMismatchException:
                    return false;
                case SftpChannelUnavailableException:
                case WebSocketException:
                case System.Net.Sockets.SocketException:
                case SshConnectionException:
                case SshOperationTimeoutException:
                case TimeoutException:
                // Also matches TaskCanceledException, such as the 45-second opening timeout; the
                // caller's own cancellation was already filtered out before this is called.
                case OperationCanceledException:
                    return true;
                case HttpRequestException httpError:
                    // StatusCode == null — сетевая ошибка; 5xx — сервер недоступен.
                    var code = httpError.StatusCode;
                    // 404, 408, 409 and 429 are treated as transient along with 5xx; for example
                    // 503 gives true, while 401 or 403 fall through to false.
                    return code is null
                        || (int)code >= 500
                        || code == HttpStatusCode.NotFound
                        || (int)code is 408 or 409 or 429;
            }
        }
        // A chain with no recognised exception is not transient.
        return false;
    }

    /// <summary>
    /// Builds the OpenSSH public key line: base64 of the length-prefixed strings "ssh-rsa",
    /// exponent and modulus, in that order as the SSH wire format requires.
    /// </summary>
    public static string BuildPublicKey(RSAParameters rsa)
    {
        using var stream = new MemoryStream();
        WriteString(stream, "ssh-rsa"u8.ToArray());
        WriteString(stream, PositiveMpint(rsa.Exponent));
        WriteString(stream, PositiveMpint(rsa.Modulus));
        return "ssh-rsa " + Convert.ToBase64String(stream.ToArray());
    }

    private static void WriteString(MemoryStream stream, byte[] bytes)
    {
        // The 4-byte big-endian length prefix, e.g. 00 00 00 07 for "ssh-rsa".
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
        stream.Write(header);
        stream.Write(bytes);
    }

    internal static byte[] PositiveMpint(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) throw new ArgumentException("Missing RSA parameter.");
        // An SSH mpint is two's complement, so a leading byte with the high bit set would read as
        // negative; a zero byte is prepended, turning a 384-byte modulus starting 0xC3 into 385
        // bytes, while exponent 01 00 01 is left unchanged.
        return (bytes[0] & 0x80) == 0 ? bytes : new byte[] { 0 }.Concat(bytes).ToArray();
    }
}
