namespace PelroTro.Transport.Screen;
/// <summary>Снимок текст clipboard: пакетный monitoring и явные запросы публикатора.</summary>
public readonly record struct ScreenClipboardSnapshot(string Text, uint? ChangeId = null);
