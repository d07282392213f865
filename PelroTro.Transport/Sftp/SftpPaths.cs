/*
 * Turns client-side Windows-style paths into the SFTP form /Drive/segment/... and checks each name
 * against Windows naming rules. Join and Parent both pass their results through Normalize, so each
 * path they return starts with an uppercase single-letter drive segment.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PelroTro.Transport.Sftp;

public static partial class SftpPaths
{
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path == "/") return "/";
        path = path.Replace('\\', '/');
        // For example, "c:\Work\a.txt" becomes "c:/Work/a.txt" and then "/C/Work/a.txt".
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
            path = "/" + char.ToUpperInvariant(path[0]) + path[2..];
        // Rejects relative paths, paths starting with "//", and any colon left after the drive
        // conversion.
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains(':'))
            throw new IOException("Укажите локальный диск клиента, например C:\\Проекты.");
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The limit counts UTF-8 bytes of the whole path and is checked before empty segments are
        // dropped.
        if (Encoding.UTF8.GetByteCount(path) > 8192 || segments.Length > 128)
            throw new IOException("Слишком длинный путь к файлу.");
        if (segments.Length == 0 || segments[0].Length != 1 || !char.IsAsciiLetter(segments[0][0]))
            throw new IOException("Неизвестный диск клиента.");
        foreach (var name in segments.Skip(1))
            ValidateName(name);
        // Covers input that was already slash-rooted with a lowercase drive, such as "/c/x".
        segments[0] = segments[0].ToUpperInvariant();
        return "/" + string.Join('/', segments);
    }

    public static string Join(string parent, string name)
    {
        ValidateName(name);
        // A root parent gives "/name", so the name becomes the drive segment: Join("/", "C") gives
        // "/C", but Join("/", "Docs") throws.
        return Normalize(parent.TrimEnd('/') + "/" + name);
    }

    public static string Parent(string path)
    {
        path = Normalize(path);
        var index = path.LastIndexOf('/');
        // "/C/Work" gives "/C", and "/C" gives "/" because its only slash is at index 0.
        return index > 0 ? path[..index] : "/";
    }

    public static void ValidateName(string name)
    {
        // Only the text before the first dot is matched against the reserved device names, so
        // "con.txt" is rejected as well as "CON".
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name is "." or ".."
            || name.EndsWith(' ') || name.EndsWith('.')
            || name.Any(c => c < ' ' || c == 127 || "\\/:*?\"<>|".Contains(c))
            || ReservedName().IsMatch(name.Split('.')[0]))
            throw new IOException("Недопустимое имя файла или папки.");
    }

    /// <summary>
    /// The Guid in "N" format is 32 hex digits with no hyphens, which gives each temporary upload a
    /// distinct name.
    /// </summary>
    public static string NewUploadName() => $".pelrotro-upload-{Guid.NewGuid():N}.tmp";

    [GeneratedRegex("^(CON|PRN|AUX|NUL|CLOCK\\$|CONIN\\$|CONOUT\\$|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReservedName();
}
