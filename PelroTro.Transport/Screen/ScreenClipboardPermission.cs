namespace PelroTro.Transport.Screen;

/// <summary>Неизменяемое состояние согласия на буфер обмена; Revision защищает от отката старым сообщением.</summary>
public sealed record ScreenClipboardGrant(bool Enabled, long Revision);

/// <summary>Владелец ресурса повышает Revision, если исходное желание устарело за время подтверждения.</summary>
public sealed class ScreenClipboardPermission
{
    /// <summary>
    /// The owner that publishes clipboard data locks this same object, so Set cannot interleave
    /// with a publication.
    /// </summary>
    internal object Gate { get; } = new();
    private ScreenClipboardGrant _current;
    public ScreenClipboardPermission(bool enabled) => _current = new(enabled, 1);
    public ScreenClipboardGrant Current => Volatile.Read(ref _current);
    /// <summary>Под тем же замком, что владелец публикации, запрещает операцию, начатую до прекращения согласия.</summary>
    public void Set(bool enabled) { lock (Gate) { if (_current.Enabled != enabled) Volatile.Write(ref _current, new(enabled, checked(_current.Revision + 1))); } }
}
