using System.Text.Json;

namespace PelroTro.PrivilegedService;

/// <summary>One operation read from a broker frame.</summary>
public sealed record BrokerRequest(string Operation, JsonElement Payload);
