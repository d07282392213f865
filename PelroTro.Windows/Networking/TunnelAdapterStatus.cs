/*
 * Snapshot of an adapter's availability, name, address, status text and optional detail message.
 */
namespace PelroTro.Windows.Networking;

public sealed record TunnelAdapterStatus(
    bool IsAvailable,
    string AdapterName,
    string LocalAddressCidr,
    string Status,
    string? Message = null);
