/*
 * Describes one published network route as a CIDR string with optional description.
 */
namespace PelroTro.Protocol.Control;

public sealed record PublishedRouteDto(
    string Cidr,
    string? Description = null);
