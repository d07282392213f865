namespace PelroTro.Transport.Screen;

/// <summary>Сохранённое согласие пользователя на показ экрана; Error описывает, почему файл не прочитан.</summary>
public sealed record ScreenAccessPreference(bool Allowed, string? Error = null);

/// <summary>
/// Хранит разрешение на показ экрана этого компьютера в профиле пользователя
/// (тот же формат, что у разрешений RDP и файлов: "true" или "false").
/// </summary>
public sealed class ScreenAccessSettingsStore
{
    private readonly string _path;

    public ScreenAccessSettingsStore(string? path)
    {
        // A null or whitespace path selects PelroTro\screen-allowed.json under the user's
        // ApplicationData folder.
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", "screen-allowed.json")
            : path;
    }

    public ScreenAccessPreference Load(bool fallback)
    {
        try
        {
            // No file means nothing was saved yet, so the caller's fallback applies. Unparsable
            // content or a read error turns sharing off instead of using the fallback.
            if (!File.Exists(_path)) return new(fallback);
            return bool.TryParse(File.ReadAllText(_path).Trim(), out var allowed)
                ? new(allowed)
                : new(false, "Параметр показа экрана повреждён; показ выключен.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new(false, "Не удалось прочитать параметр показа экрана: " + error.Message);
        }
    }

    public void Save(bool allowed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The value goes to a sibling .tmp file and is moved over the target, so a reader sees the
        // old or the new value and never a partial write.
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, allowed ? "true" : "false");
        File.Move(temporary, _path, overwrite: true);
    }
}
