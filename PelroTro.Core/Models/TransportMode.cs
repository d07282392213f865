/*
 * Transport choices; P2P is a second name for PeerToPeer, and Relay is zero.
 */
namespace PelroTro.Core.Models;

public enum TransportMode
{
    Relay,
    PeerToPeer,
    Auto,
    Udp,
    P2P = PeerToPeer
}
