/*
 * Declares the engineer account abstractions: a token source, a session store with load, save and
 * clear, and a profile client that saves against an expected revision.
 */
namespace PelroTro.Transport.Cloud;

public interface IEngineerAccountProofSource
{
    string GetAccountToken();
}

public interface IEngineerAccountTokenStore
{
    EngineerAccountSession? Load();
    void Save(EngineerAccountSession session);
    void Clear();
}

public interface IEngineerCloudProfileClient
{
    Task<EngineerCloudEnvelope> GetAsync(CancellationToken cancellationToken = default);
    Task<EngineerCloudEnvelope> SaveAsync(
        EngineerCloudProfile profile,
        long expectedRevision,
        CancellationToken cancellationToken = default);
}
