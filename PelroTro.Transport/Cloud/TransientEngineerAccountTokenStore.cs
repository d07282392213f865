/*
 * Keeps the engineer account session only in memory: Load returns the last saved session, and
 * Clear sets it to null.
 */
namespace PelroTro.Transport.Cloud;

public sealed class TransientEngineerAccountTokenStore : IEngineerAccountTokenStore
{
    public EngineerAccountSession? Session { get; private set; }

    public EngineerAccountSession? Load() => Session;

    public void Save(EngineerAccountSession session)
    {
        Session = session;
    }

    public void Clear()
    {
        Session = null;
    }
}
