namespace PelroTro.Privileged;

/// <summary>A connection to the PelroTro privileged service on behalf of one installed role.</summary>
public interface IPrivilegedClient
{
    PrivilegedRole Role { get; }

    /// <summary>
    /// Sends <paramref name="request"/> as the payload of <paramref name="operation"/> and returns the service's reply.
    /// A failure reported by the service is raised as an exception carrying the service's message.
    /// </summary>
    Task<TResp> CallAsync<TReq, TResp>(string operation, TReq request, CancellationToken cancellationToken);
}
