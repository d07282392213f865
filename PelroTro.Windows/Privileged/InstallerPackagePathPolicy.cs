/*
 * Accepts only fully qualified local paths with no reparse point on any existing component,
 * throwing InvalidDataException otherwise.
 */
namespace PelroTro.Windows.Privileged;

internal static class InstallerPackagePathPolicy
{
    internal static void RequireLocalFile(string path)
    {
        var full = Path.GetFullPath(path);
        // For example, C:\a\b passes, while \\server\share\x, anything starting with \\ and
        // C:\a\f.txt:s fail. The colon search starts at index 2, after the drive letter.
        if (!Path.IsPathFullyQualified(path) || full.StartsWith("\\\\", StringComparison.Ordinal)
            || full.IndexOf(':', 2) >= 0)
            throw new InvalidDataException("Требуется локальный путь без перенаправления.");
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            // Components that do not exist are skipped, so a path not created yet passes when its
            // existing ancestors are plain.
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Перенаправление файловой системы запрещено.");
        }
    }
}
