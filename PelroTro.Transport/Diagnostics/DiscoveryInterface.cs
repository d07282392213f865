/*
 * Resolves a network adapter by its GUID id into an IPv4 interface index and a list of IPv4 source
 * addresses, then uses them to pin raw sockets and ICMP echo requests to that adapter. Open checks
 * the adapter and captures this state. Bind and PingAsync both pick their source address through
 * SourceFor, so they choose the same address for a given target.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using PelroTro.Core.Routing;
using PelroTro.Protocol.Commands;
using Microsoft.Win32.SafeHandles;

namespace PelroTro.Transport.Diagnostics;

/// <summary>Блокирующие IPv4-проверки выбранного адаптера слоя 2/3.</summary>
internal sealed class DiscoveryInterface(int index, UnicastIPAddressInformation[] sources)
{
    /// <summary>Открывает адаптер по устойчивому идентификатору.</summary>
    public static DiscoveryInterface Open(string id)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces();
        // Ids are compared as parsed GUID values, so case or brace differences do not matter;
        // adapters whose Id is not a GUID are skipped.
        var adapter = adapters.FirstOrDefault(n => Guid.TryParse(n.Id, out var value) && value == Guid.Parse(id));
        if (adapter == null || adapter.OperationalStatus != OperationalStatus.Up)
        {
            throw new ArgumentException("Выбранный адаптер отключён или отсутствует. Проверьте вкладку «Адаптеры».");
        }
        var properties = adapter.GetIPProperties();
        var ipv4 = properties.GetIPv4Properties();
        // Sorting by descending prefix length puts the most specific subnet first, which SourceFor
        // relies on for both matching and fallback.
        var sources = properties.UnicastAddresses.Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork).OrderByDescending(ip => ip.PrefixLength).ToArray();
        if (ipv4 == null || sources.Length == 0) throw new ArgumentException("На выбранном адаптере нет IPv4-адреса.");
        // Addresses of every other adapter that is up, of any family, are collected so that an
        // IPv4 address shared with another interface is dropped below.
        var otherAddresses = adapters.Where(n => n.Id != adapter.Id && n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(ip => ip.Address).ToHashSet();
        sources = sources.Where(ip => !otherAddresses.Contains(ip.Address)).ToArray();
        if (sources.Length == 0) throw new ArgumentException("IPv4-адрес выбранного адаптера также назначен другому интерфейсу.");
        return new DiscoveryInterface(ipv4.Index, sources);
    }
    private IPAddress SourceFor(IPAddress target) => sources.FirstOrDefault(ip => new CidrBlock(ip.Address, ip.PrefixLength).Contains(target))?.Address ?? sources[0].Address;
    /// <summary>Привязывает raw-сокет к адаптеру и подходящему источнику.</summary>
    public void Bind(Socket socket, IPAddress target)
    {
        socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)31, IPAddress.HostToNetworkOrder(index));
        socket.Bind(new IPEndPoint(SourceFor(target), 0));
    }
    /// <summary>Выполняет ICMPv4 через привязанный адаптер.</summary>
    public Task<NetworkToolsProbeResult> PingAsync(IPAddress target, int timeout, CancellationToken token)
    {
        var source = SourceFor(target);
        // The ICMP call blocks for up to timeout milliseconds, so it runs on a pool thread; the
        // token is checked only before start and after the call returns.
        return Task.Run(() =>
        {
            using var handle = IcmpCreateFile();
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = new byte[256];
            // Each address's four bytes are read as a uint as they lie in memory; no payload or
            // options are sent.
            var reply = IcmpSendEcho2Ex(handle, 0, 0, 0, BitConverter.ToUInt32(source.GetAddressBytes()), BitConverter.ToUInt32(target.GetAddressBytes()), 0, 0, 0, buffer, (uint)buffer.Length, (uint)timeout);
            // A zero return means no reply was written, so the status comes from the last Win32
            // error; otherwise it is read at offset 4 of the reply, and offset 8 holds the
            // round-trip time.
            var status = reply == 0 ? Marshal.GetLastWin32Error() : BitConverter.ToInt32(buffer, 4);
            token.ThrowIfCancellationRequested();
            // Codes from 11000 to 11050 become a probe result; any other failure is thrown.
            if (reply == 0 && (status is < 11_000 or > 11_050)) throw new Win32Exception(status);
            // Status 0 gives "reply" with the round-trip time, 11010 gives "timeout", and every
            // other status gives "unreachable" with 0.
            return new NetworkToolsProbeResult("icmp", null, status == 0 ? "reply" : status == 11_010 ? "timeout" : "unreachable", status == 0 ? BitConverter.ToUInt32(buffer, 8) : 0);
        }, token);
    }

    [DllImport("iphlpapi.dll", SetLastError = true)] private static extern IcmpHandle IcmpCreateFile();
    [DllImport("iphlpapi.dll")] private static extern bool IcmpCloseHandle(nint handle);
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint IcmpSendEcho2Ex(IcmpHandle handle, nint completionEvent, nint callback, nint context, uint source, uint destination, nint data, ushort dataSize, nint options, [Out] byte[] reply, uint replySize, uint timeout);
    /// <summary>
    /// As a SafeHandle the result of IcmpCreateFile is closed through IcmpCloseHandle when
    /// disposed; 0 and -1 count as invalid.
    /// </summary>
    private sealed class IcmpHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        /// <summary>Освобождает дескриптор iphlpapi.</summary>
        protected override bool ReleaseHandle() => IcmpCloseHandle(handle);
    }
}
