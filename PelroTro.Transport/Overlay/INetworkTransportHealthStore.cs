/*
 * Contract for a store of the current transport health snapshot, which can be set or reset.
 */
namespace PelroTro.Transport.Overlay;

public interface INetworkTransportHealthStore
{
    NetworkTransportHealthSnapshot Current { get; }
    void Set(NetworkTransportHealthSnapshot snapshot);
    void SetReady(bool fallbackActive = false);
    void Reset();
}
