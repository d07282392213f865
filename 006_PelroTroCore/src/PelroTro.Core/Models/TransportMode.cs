namespace PelroTro.Core.Models;

public enum TransportMode
{
    Relay,
    PeerToPeer
}
