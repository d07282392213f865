/*
 * One published service endpoint: display name, host, port and protocol name.
 */
namespace PelroTro.Protocol.Control;

public sealed record PublishedServiceDto(
    string Name,
    string Host,
    int Port,
    string Protocol);
