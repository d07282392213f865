using PelroTro.Core.Models;

namespace PelroTro.Protocol.Auth;

/// <summary>Reply to POST /api/auth/login: the bearer token and the signed-in user.</summary>
public sealed record LoginResponse(string Token, UserAccount User);
