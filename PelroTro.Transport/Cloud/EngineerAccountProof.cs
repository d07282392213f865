/*
 * Records hold an engineer account session, its history entries and their scope; the proof source
 * returns an account token read from a supplied delegate.
 */
using PelroTro.Diagnostics;

namespace PelroTro.Transport.Cloud;

public sealed record EngineerAccountSession(
    string Login,
    string AccessToken,
    string? AccountId = null);

public sealed record EngineerAccountHistoryItem(
    string Id,
    string ObjectId,
    string? ObjectName,
    string ComputerName,
    long Created,
    long Ended,
    string State);

public sealed record EngineerAccountHistory(
    IReadOnlyList<EngineerAccountHistoryItem> Items,
    string Scope,
    long Now = 0);

public sealed class EngineerAccountProofSource : IEngineerAccountProofSource
{
    private readonly Func<string?> _token;

    public EngineerAccountProofSource(Func<string?> token)
    {
        _token = token;
    }

    /// <summary>
    /// Calls the delegate on every request, so a changed token shows at once; a null result is
    /// passed through unchanged.
    /// </summary>
    public string? GetAccountToken() => _token();
}
