/*
 * Holds one remote directory entry plus display text: folders get an empty size, and files are
 * shown in bytes, KB or MB.
 */
namespace PelroTro.Transport.Sftp;

public sealed record SftpFileEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Length,
    DateTime LastWriteTimeUtc)
{
    public string Kind => IsDirectory ? "Папка" : "Файл";
    public string SizeText => IsDirectory ? "" : Length >= 1024 * 1024 ? $"{Length / 1048576.0:N1} МБ" : Length >= 1024 ? $"{Length / 1024.0:N1} КБ" : $"{Length} Б";
}
