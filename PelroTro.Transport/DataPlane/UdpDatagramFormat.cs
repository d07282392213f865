/*
 * Defines the UDP data-plane enums: endpoint role, send priority from Control at 0 to Data at 3,
 * datagram validation errors, and fragment reassembly errors, with None as 0 in both error enums.
 */
namespace PelroTro.Transport.DataPlane;

public enum UdpEndpointRole
{
    Engineer = 0,
    Client = 1
}

public enum UdpSendPriority
{
    Control = 0,
    NetworkCritical = 1,
    TcpAcknowledgement = 2,
    Data = 3
}

public enum UdpDatagramError
{
    None = 0,
    InvalidLength,
    InvalidMagic,
    UnsupportedVersion,
    InvalidType,
    InvalidFlags,
    InvalidFragment,
    PayloadLengthMismatch,
    AuthenticationFailed
}

public enum ReassemblyError
{
    None = 0,
    NotFragment,
    InvalidMetadata,
    TooManyFragments,
    CapacityExceeded,
    InconsistentMetadata,
    Duplicate,
    HashMismatch
}
