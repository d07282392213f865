/*
 * Declares creation of a diagnostics bundle, either from just a role name or from a full request
 * object; both overloads take an optional cancellation token.
 */
namespace PelroTro.Diagnostics.Runtime;

public interface IDiagnosticsBundleService
{
    Task<DiagnosticsBundleResult> CreateBundleAsync(string role, CancellationToken cancellationToken = default);

    Task<DiagnosticsBundleResult> CreateBundleAsync(DiagnosticsBundleRequest request, CancellationToken cancellationToken = default);
}
