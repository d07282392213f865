/*
 * Declares uploading a diagnostic bundle by file path and returning an upload response.
 */
namespace PelroTro.Transport.Diagnostics;

public interface IDiagnosticBundleClient
{
    Task<DiagnosticBundleUploadResponse> UploadAsync(
        string bundlePath,
        CancellationToken cancellationToken = default);
}
