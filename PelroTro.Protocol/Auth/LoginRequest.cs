namespace PelroTro.Protocol.Auth;

/// <summary>Body of POST /api/auth/login.</summary>
public sealed record LoginRequest(string Login, string Password);
