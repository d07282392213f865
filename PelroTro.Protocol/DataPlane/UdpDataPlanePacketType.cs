namespace PelroTro.Protocol.DataPlane;

/// <summary>Тип UDP-датаграммы data plane v1 (байт 5 заголовка).</summary>
public enum UdpDataPlanePacketType : byte
{
    /// <summary>Целый IPv4-пакет в одной датаграмме.</summary>
    DataPacket = 1,

    /// <summary>Часть IPv4-пакета, не поместившегося в одну датаграмму.</summary>
    Fragment = 2,

    /// <summary>Регистрация адреса у relay и keepalive.</summary>
    Ping = 3,

    /// <summary>Ответ на Ping; несёт отметку времени Ping для RTT.</summary>
    Pong = 4,

    /// <summary>Сторона закрывает UDP-канал сессии.</summary>
    Close = 5,

    Data = DataPacket
}
