/*
 * Contract for checking for and preparing an update; one overload chooses whether downloading is
 * allowed.
 */
namespace PelroTro.Transport.Updates;

public interface IUpdatePackageService
{
    Task<UpdateCheckResult> CheckAndPrepareAsync(CancellationToken cancellationToken = default);
    Task<UpdateCheckResult> CheckAndPrepareAsync(bool allowDownload, CancellationToken cancellationToken = default);
}
