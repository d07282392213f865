/*
 * Declares a store that loads and saves the engineer cloud sync state.
 */
using PelroTro.Privileged;

namespace PelroTro.Transport.Cloud;

public interface IEngineerCloudSyncStateStore
{
    EngineerCloudSyncState Load();
    void Save(EngineerCloudSyncState state);
}
