using PelroTro.Privileged;

namespace PelroTro.PrivilegedService;

/// <summary>
/// One connected PelroTro process: its product role and the identity of the process itself
/// (a reused process id has another creation time). Owner key of leases and requests.
/// </summary>
public sealed record NetworkClientIdentity(
    PrivilegedRole Role,
    int ProcessId,
    DateTime ProcessCreationUtc,
    int SessionId,
    string UserSid);
