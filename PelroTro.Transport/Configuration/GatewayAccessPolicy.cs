/*
 * Immutable value that groups an enabled flag, a salt, a password verifier and an iteration count.
 */
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

public sealed record GatewayAccessPolicy(bool Enabled, string Salt, string PasswordVerifier, int Iterations);
