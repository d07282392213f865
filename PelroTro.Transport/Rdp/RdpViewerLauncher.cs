/*
 * Starts an RDP viewer on a local port; the default body of the endpoint overload accepts only
 * loopback endpoints without credentials.
 */
namespace PelroTro.Transport.Rdp;

public interface IRdpViewerLauncher
{
    Task RunAsync(int localPort, bool fullScreen, CancellationToken cancellationToken);

    Task RunAsync(
        System.Net.IPEndPoint endpoint,
        bool fullScreen,
        RdpCredentials? credentials,
        CancellationToken cancellationToken)
    {
        if (credentials is not null || !endpoint.Address.Equals(System.Net.IPAddress.Loopback))
        {
            throw new NotSupportedException(
                "Этот просмотрщик не поддерживает сохранённые учётные данные RDP.");
        }

        return RunAsync(endpoint.Port, fullScreen, cancellationToken);
    }
}
