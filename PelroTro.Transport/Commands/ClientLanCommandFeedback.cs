/*
 * Turns a device command result into a success flag and a Russian operator message. A plain-text
 * message is taken as is, and the result code alone decides success. A message starting with a
 * brace or bracket is parsed as a JSON reply, and success then needs both a Succeeded result and a
 * reply whose Success is true. Failure text goes through HumanMessage, which lets only short,
 * single-line, non-JSON-looking text through and otherwise puts the generic Failure line in its
 * place.
 */
using System.Text.Json;

namespace PelroTro.Transport.Commands;

/// <summary>
/// Превращает структурный результат сетевой команды в сообщение для оператора.
/// </summary>
public sealed record ClientLanCommandFeedback(bool Success, string Message)
{
    private const string Failure = "Клиент не применил настройки сети. Подробности — в диагностике.";
    /// <summary>
    /// Web defaults match property names case-insensitively, so a reply such as
    /// {"success":true,"message":"..."} binds to Reply.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ClientLanCommandFeedback FromResult(PelroTro.Protocol.Commands.CommandResultRequest result)
    {
        var message = result.Message?.Trim() ?? "";
        var delivered = result.Result == PelroTro.Protocol.Commands.DeviceCommandResult.Succeeded;
        // Example: "Timeout" with a Failed result gives (false, "Timeout"), while
        // "{\"success\":false}" is parsed as JSON below.
        if (!message.StartsWith('{') && !message.StartsWith('['))
        {
            return new ClientLanCommandFeedback(delivered, delivered ? "Клиент применил настройки сети." : HumanMessage(message));
        }

        try
        {
            var reply = JsonSerializer.Deserialize<Reply>(message, JsonOptions);
            // A JSON null literal leaves reply null, which counts as failure even when the command
            // itself was delivered.
            var success = delivered && reply is { Success: true };
            return new ClientLanCommandFeedback(
                success,
                success ? "Клиент применил настройки сети." : HumanMessage(reply?.Message));
        }
        catch (JsonException)
        {
            return new ClientLanCommandFeedback(false, "Не удалось прочитать ответ клиента. Подробности — в диагностике.");
        }
    }

    private static string HumanMessage(string? message)
    {
        message = message?.Trim();
        // Example: a 300-character error, or any multi-line one, is replaced by Failure.
        const int maximumVisibleLength = 240;
        // Redact the entire body, not merely a suspicious prefix, because valid JSON may start with any byte.
        return !string.IsNullOrWhiteSpace(message)
            && message.Length <= maximumVisibleLength
            && !message.Contains('{')
            && !message.Contains('[')
            && !message.Contains('\\')
            && !message.Contains('\n')
            && !message.Contains('\r')
                ? message
                : Failure;
    }

    private sealed record Reply(bool Success, string Message);
}
