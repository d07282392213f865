namespace PelroTro.Protocol.Control;

using PelroTro.Protocol.Sessions;

/// <param name="NodeId">Идентификатор источника того, кому отвечаем.</param>
/// <param name="Role">Роль ответившего.</param>
/// <param name="TimestampUtc">Текущее время в UTC.</param>
/// <param name="Status">Статус ответевшего.</param>
/// <param name="NeedRegister">Нужно ли повторно отправить Register.</param>
/// <param name="Message">Сообщение сервера/агента для диагностики.</param>
public sealed record HeartbeatResponse(
    string NodeId,
    NodeRole Role,
    DateTimeOffset TimestampUtc,
    NodeConnectionStatus Status,
    bool NeedRegister = false,
    string? Message = null,
    AccessPermitDto? AccessPermit = null);
