/*
 * Describes a LAN interface by index, name, IP address and optional id.
 */
using System.Net;

namespace PelroTro.Core.RawL3;

public sealed record LanInterfaceIdentity(
    int Index,
    string Name,
    IPAddress Address,
    string InterfaceId = "");
