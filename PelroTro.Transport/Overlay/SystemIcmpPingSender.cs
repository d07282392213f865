using System.Net;
using System.Net.NetworkInformation;

namespace PelroTro.Transport.Overlay;

/// <summary>Sends a real ICMP echo from this machine (System.Net.NetworkInformation.Ping).</summary>
public sealed class SystemIcmpPingSender : IIcmpPingSender
{
    public async Task<IcmpPingResult> SendEchoAsync(
        IPAddress target,
        byte[] payload,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(
                target,
                TimeSpan.FromMilliseconds(Math.Clamp(timeoutMs, 100, 30_000)),
                payload,
                new PingOptions(64, dontFragment: false),
                cancellationToken);
            return reply.Status == IPStatus.Success
                ? new IcmpPingResult(true, reply.Buffer ?? Array.Empty<byte>(), reply.RoundtripTime)
                : new IcmpPingResult(false, Array.Empty<byte>(), null, reply.Status.ToString());
        }
        catch (PingException exception)
        {
            return new IcmpPingResult(false, Array.Empty<byte>(), null, exception.InnerException?.Message ?? exception.Message);
        }
    }
}
