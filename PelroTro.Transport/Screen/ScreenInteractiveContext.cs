#nullable enable

namespace PelroTro.Transport.Screen;

/// <summary>
/// Неизменяемый publisher context текущей Transport-сессии. Вызывающий код остается владельцем выделенного desktop thread,
/// привязки к хосту, перечислений клавиатуры/мыши и clipboard-разрешений; Screen отображает ровно то пересечение,
/// которое транспортный конверт разрешил до этого снимка.
/// </summary>
public sealed record ScreenPublisherInteractiveContext(
    string SessionId,
    string ChannelId,
    ScreenCapabilities AllowedCapabilities,
    IScreenInputSink? InputSink = null,
    IScreenClipboardEndpoint? Clipboard = null,
    ScreenClipboardPermission? ClipboardPermission = null)
{
    /// <summary>Вызывается после первой растровой публикации трансляции для сессии.</summary>
    public Action? FirstFrameSent { get; init; }

    /// <summary>Вызывается transport-слоем, когда договорный двусторонний Screen clipboard включен.</summary>
    public Action? LiveClipboardNegotiated { get; init; }

    /// <summary>Согласованный акцент и включенный слой указателя; 0 означает выключенное состояние.</summary>
    public Action<int>? PointerAccentReceived { get; init; }
}
