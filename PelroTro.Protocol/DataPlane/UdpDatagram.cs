/*
 * Holds settings for one UDP relay session, defaulting to AES-256-GCM, protocol version 1 and
 * 1200-byte datagrams.
 */
using System;
using System.Text.Json;

namespace PelroTro.Protocol.DataPlane;

public sealed record UdpSessionParameters(
    Guid SessionId,
    uint KeyId,
    string RelayHost,
    int RelayPort,
    DateTimeOffset ExpiresAtUtc,
    string CipherSuite = "AES-256-GCM",
    int ProtocolVersion = 1,
    int MaxDatagramBytes = 1200);
