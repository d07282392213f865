using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PelroTro.Transport.Cloud;

namespace PelroTro.Transport.Cloud;

/// <summary>Проверяет и подтверждает короткоживущий код привязки компьютера.</summary>
public sealed class AccountDeviceLinkClient : IDisposable
{
    private readonly HttpClient _client;
    private readonly Func<Uri, CancellationToken, Task<string>> _authorize;

    /// <summary>Создаёт клиент для HTTPS-сервера PelroTro с проверкой регистрации приложения.</summary>
    public AccountDeviceLinkClient(
        Uri origin,
        Func<Uri, CancellationToken, Task<string>> authorize,
        HttpMessageHandler? handler = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length > 0
            || origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0)
            throw new ArgumentException("Для привязки компьютера требуется HTTPS-сервер PelroTro.", nameof(origin));
        _authorize = authorize;
        // Redirects are not followed, so a 3xx reply counts as not OK and ends in the generic
        // error message.
        _client = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Проверяет код без его расходования.</summary>
    public async Task<AccountDeviceLinkTarget> InspectAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync("inspect", new { code = NormalizeCode(code) }, cancellationToken);
        var root = response.RootElement;
        var target = new AccountDeviceLinkTarget(
            root.GetProperty("accountId").GetString() ?? "",
            root.GetProperty("accountName").GetString() ?? "",
            root.GetProperty("deviceId").GetString() ?? "",
            root.GetProperty("expiresAt").GetInt64());
        // Server values are bounds-checked. An expiry at or before the current UNIX second counts
        // as already expired.
        if (!Guid.TryParse(target.AccountId, out _)
            || target.AccountName.Length is < 1 or > 160
            || target.DeviceId.Length is < 3 or > 128
            || target.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new InvalidDataException("Сервер не подтвердил запрос привязки.");
        return target;
    }

    /// <summary>Расходует код и закрепляет компьютер за владельцем кода.</summary>
    public async Task ApproveAsync(
        string code,
        AccountDeviceLinkTarget target,
        CancellationToken cancellationToken = default)
    {
        // Time can pass between inspection and approval, so expiry is checked again before the
        // code is spent.
        if (!Guid.TryParse(target.AccountId, out _) || target.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new InvalidOperationException("Запрос истёк. Получите новый код в кабинете.");
        using var response = await SendAsync("approve", new
        {
            code = NormalizeCode(code),
            accountId = target.AccountId,
            confirmation = true
        }, cancellationToken);
        var root = response.RootElement;
        // The server must echo the same account and device that were inspected; any mismatch means
        // the link is treated as unconfirmed.
        if (!root.GetProperty("linked").GetBoolean()
            || root.GetProperty("accountId").GetString() != target.AccountId
            || root.GetProperty("deviceId").GetString() != target.DeviceId)
            throw new InvalidDataException("Сервер не подтвердил привязку этого компьютера.");
    }

    private async Task<JsonDocument> SendAsync(string operation, object body, CancellationToken cancellationToken)
    {
        var uri = new Uri(_client.BaseAddress!, $"api/account/device-links/{operation}");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(body) };
        var authorization = await _authorize(uri, cancellationToken);
        // "Device " is seven characters, so a length of 71 leaves exactly 64 hex digits for the
        // token. Any other value is refused before the request is sent.
        if (!authorization.StartsWith("Device ", StringComparison.Ordinal) || authorization.Length != 71
            || !authorization.AsSpan(7).ToString().All(Uri.IsHexDigit))
            throw new InvalidOperationException("Не подтверждена регистрация приложения PelroTro.");
        request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
        using var response = await _client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            var message = response.StatusCode switch
            {
                HttpStatusCode.NotFound or HttpStatusCode.Gone =>
                    "Код недействителен или истёк. Получите новый код в кабинете.",
                HttpStatusCode.Conflict =>
                    "Компьютер уже привязан. Сначала отвяжите его в аккаунте владельца.",
                HttpStatusCode.TooManyRequests => "Слишком много проверок. Повторите позже.",
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    "Запрос не относится к этому компьютеру или не подтверждён.",
                _ => "Сервер не выполнил привязку. Проверьте соединение и повторите.",
            };
            throw new InvalidOperationException(message);
        }
        // A declared length over the cap is refused before any body is read. ResponseHeadersRead
        // is what makes this early check possible.
        if (response.Content.Headers.ContentLength > 16 * 1024)
            throw new InvalidDataException("Ответ сервера слишком большой.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var block = new byte[2048];
        while (true)
        {
            var read = await stream.ReadAsync(block, cancellationToken);
            if (read == 0) break;
            // This counts the bytes actually read, so the 16 KiB cap (16384) holds even when
            // Content-Length is missing or understated.
            if (buffer.Length + read > 16 * 1024)
                throw new InvalidDataException("Ответ сервера слишком большой.");
            buffer.Write(block, 0, read);
        }
        return JsonDocument.Parse(buffer.ToArray());
    }

    private static string NormalizeCode(string code)
    {
        // Spaces and hyphens only group the characters. For example, eight hyphen-separated groups
        // of four become one uppercase string of 32 hex digits.
        var normalized = code.Replace(" ", "").Replace("-", "").ToUpperInvariant();
        if (normalized.Length != 32 || !normalized.All(Uri.IsHexDigit))
            throw new ArgumentException("Введите полный код привязки из личного кабинета.", nameof(code));
        return normalized;
    }

    /// <inheritdoc />
    public void Dispose() => _client.Dispose();
}

/// <summary>Ожидающий подтверждения компьютер из кода PelroTro.</summary>
/// <param name="AccountId">Идентификатор аккаунта из кода.</param>
/// <param name="AccountName">Имя владельца кода.</param>
/// <param name="DeviceId">Проверенный идентификатор компьютера.</param>
/// <param name="ExpiresAt">Время истечения в UNIX-секундах.</param>
public sealed record AccountDeviceLinkTarget(
    string AccountId,
    string AccountName,
    string DeviceId,
    long ExpiresAt);
