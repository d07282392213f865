namespace PelroTro.Windows.Clipboard;

public interface IClipboardService
{
    /// <summary>Text on the clipboard, or null when there is none or the clipboard is busy.</summary>
    string? GetText();

    void SetText(string text);

    /// <summary>
    /// Writes the text through <paramref name="commit"/>, which decides whether the write runs;
    /// false when it was refused or the clipboard stayed busy.
    /// </summary>
    bool TrySetText(string text, Func<Func<bool>, bool>? commit = null);
}
