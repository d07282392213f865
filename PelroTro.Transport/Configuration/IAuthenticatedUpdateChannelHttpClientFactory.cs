namespace PelroTro.Transport.Configuration;

/// <summary>
/// Server client factory whose requests carry this installation's device authentication,
/// so the authenticated update channel accepts them.
/// </summary>
public interface IAuthenticatedUpdateChannelHttpClientFactory : IServerHttpClientFactory
{
}
