namespace PelroTro.Transport.Screen;
/// <summary>Типизированная clipboard-нагрузка внутри сообщений Media. Не содержит растровых или файловых данных.</summary>
public sealed record ScreenClipboardMessage(string SessionId, string ChannelId, string Epoch, long Sequence, string OriginId, long Revision, string ContentType, int ByteLength, string Text, long SenderGrant = 0, long RecipientGrant = 0);
