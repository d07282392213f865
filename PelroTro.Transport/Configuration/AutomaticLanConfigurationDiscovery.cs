using System.Net.NetworkInformation;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Решение автоматического сопоставления локальной LAN-конфигурации.
/// </summary>
public sealed record AutomaticLanConfigurationDecision(
    string? InterfaceId,
    IReadOnlyList<string> PublishedRoutes,
    string Reason);
