/*
 * Wraps a WinDivert network-layer handle for capturing and reinjecting IPv4 packets in batches.
 * Open checks the filter and opens the handle, turning library load failures and invalid handles
 * into WinDivertException. It then sets the queue length, time and size within clamped ranges, and
 * disposes the session if any setting fails. ReceiveBatchAsync runs a blocking batch receive on a
 * worker thread and splits the shared buffer into packets using each IPv4 header's total length;
 * SendBatchAsync joins packets and their addresses into one native send. Cancellation and Dispose
 * both go through Shutdown, which runs the native shutdown at most once.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking.WinDivert;

/// <summary>
/// Pairs one packet's bytes with the WinDivert address it was captured with, which SendBatchAsync
/// passes back when reinjecting.
/// </summary>
public sealed record WinDivertCapturedPacket(byte[] Packet, WinDivertAddress Address);

public sealed class WinDivertSession : IDisposable
{
    /// <summary>
    /// Size of one WinDivertAddress entry in the native batch calls; address buffer lengths are the
    /// entry count times this.
    /// </summary>
    private const int AddressBytes = 80;
    /// <summary>
    /// Upper bound for one IPv4 packet, since the header's total-length field is 16 bits. It sizes
    /// each receive slot and is the minimum queue size.
    /// </summary>
    private const int MaximumIpv4PacketBytes = 65535;
    private readonly SafeWinDivertHandle _handle;
    /// <summary>
    /// 0 until Shutdown first runs, then 1; the Interlocked.Exchange on it keeps the native
    /// shutdown to a single call.
    /// </summary>
    private int _shutdown;

    private WinDivertSession(SafeWinDivertHandle handle) => _handle = handle;

    public static WinDivertSession Open(string filter, int queueLength = 8192, int queueTimeMs = 128, int queueSizeBytes = 4 * 1024 * 1024)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            throw new ArgumentException("WinDivert filter is required.", nameof(filter));
        }

        SafeWinDivertHandle handle;
        try
        {
            handle = WinDivertNative.WinDivertOpen(filter, WinDivertLayer.Network, 0, WinDivertOpenFlags.None);
        }
        catch (DllNotFoundException ex)
        {
            // Load failures surface as WinDivertException with operation open.load-library,
            // carrying 126 for a missing library and 193 for a wrong-format image, so callers
            // handle a single exception type.
            throw new WinDivertException("open.load-library", 126, ex.Message, ex);
        }
        catch (BadImageFormatException ex)
        {
            throw new WinDivertException("open.load-library", 193, ex.Message, ex);
        }

        if (handle.IsInvalid)
        {
            // The last Win32 error is read before the invalid handle is disposed, so it reflects
            // the failed open.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new WinDivertException("open.driver", error, $"filter={filter}");
        }

        var session = new WinDivertSession(handle);
        try
        {
            // Values are clamped into range: queueLength 20000 becomes 16384 and queueTimeMs 50
            // becomes 100. The queue size is at least 65535, so a maximum-size IPv4 packet always
            // fits.
            session.SetParameter(WinDivertParameter.QueueLength, (ulong)Math.Clamp(queueLength, 32, 16384));
            session.SetParameter(WinDivertParameter.QueueTime, (ulong)Math.Clamp(queueTimeMs, 100, 16000));
            session.SetParameter(WinDivertParameter.QueueSize, (ulong)Math.Clamp(queueSizeBytes, MaximumIpv4PacketBytes, 33554432));
            return session;
        }
        catch
        {
            // Disposing here closes the handle before rethrowing, so a failed configuration never
            // leaves an open handle behind.
            session.Dispose();
            throw;
        }
    }

    public async Task<IReadOnlyList<WinDivertCapturedPacket>> ReceiveBatchAsync(
        int maximumPackets,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_handle.IsClosed, this);

        // Batches are limited to 1 to 255 packets, so a maximumPackets of 0 becomes 1 and 1000
        // becomes 255.
        var batchSize = Math.Clamp(maximumPackets, 1, 255);
        // Cancelling the token calls Shutdown, which is what unblocks the native receive. The
        // registration is removed when this method finishes.
        using var registration = cancellationToken.Register(Shutdown);
        // Task.Run is given CancellationToken.None so the receive delegate always runs.
        // Cancellation instead arrives through Shutdown and surfaces from ReceiveBatch as
        // OperationCanceledException.
        return await Task.Run(() => ReceiveBatch(batchSize, cancellationToken), CancellationToken.None)
            .ConfigureAwait(false);
    }

    public Task SendBatchAsync(IReadOnlyList<WinDivertCapturedPacket> packets, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_handle.IsClosed, this);
        if (packets.Count == 0)
        {
            return Task.CompletedTask;
        }

        if (packets.Count > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(packets), "WinDivert batch is limited to 255 packets.");
        }

        // Packets are laid out back to back, with their addresses in the same order. Packets of 60
        // and 1500 bytes give a 1560-byte buffer, with the second packet at offset 60.
        var data = new byte[packets.Sum(item => item.Packet.Length)];
        var addresses = new WinDivertAddress[packets.Count];
        var writeOffset = 0;
        for (var index = 0; index < packets.Count; index++)
        {
            var packet = packets[index];
            packet.Packet.CopyTo(data, writeOffset);
            addresses[index] = packet.Address;
            writeOffset += packet.Packet.Length;
        }

        // Cancellation is checked only here, after copying and before the native send starts.
        cancellationToken.ThrowIfCancellationRequested();
        if (!WinDivertNative.WinDivertSendEx(
                _handle,
                data,
                (uint)data.Length,
                out var sent,
                0,
                addresses,
                (uint)(addresses.Length * AddressBytes),
                IntPtr.Zero))
        {
            throw new WinDivertException(
                "send.batch",
                Marshal.GetLastWin32Error(),
                $"packets={packets.Count}; bytes={data.Length}");
        }

        // A call that succeeds but reports fewer bytes sent than the buffer holds is still raised
        // as an error, with code 0.
        if (sent != data.Length)
        {
            throw new WinDivertException("send.batch", 0, $"partial send {sent}/{data.Length}");
        }

        return Task.CompletedTask;
    }

    public static void RecalculateChecksums(byte[] packet, ref WinDivertAddress address)
    {
        // The transformed IPv4/TCP/UDP bytes change the WinDivert pseudo-header,
        // so refresh every checksum supported by the helper before transmitting.
        if (!WinDivertNative.WinDivertHelperCalcChecksums(packet, (uint)packet.Length, ref address, 0))
        {
            throw new WinDivertException(
                "checksum.recalculate",
                Marshal.GetLastWin32Error(),
                $"bytes={packet.Length}");
        }
    }

    public (ulong Major, ulong Minor) GetDriverVersion()
    {
        // Major is queried before minor, and either failure throws with the parameter name in the
        // operation.
        GetParameter(WinDivertParameter.VersionMajor, out var major);
        GetParameter(WinDivertParameter.VersionMinor, out var minor);
        return (major, minor);
    }

    public void Shutdown()
    {
        // The flag is set before the handle checks, so a call that returns early because the
        // handle is closed or invalid still counts as the one shutdown.
        if (Interlocked.Exchange(ref _shutdown, 1) != 0 || _handle.IsClosed || _handle.IsInvalid)
        {
            return;
        }

        WinDivertNative.WinDivertShutdown(_handle, WinDivertShutdownMode.Both);
    }

    public void Dispose()
    {
        // Shutdown runs before the handle is closed so that a receive blocked on another thread is
        // released first.
        Shutdown();
        _handle.Dispose();
    }

    private IReadOnlyList<WinDivertCapturedPacket> ReceiveBatch(int batchSize, CancellationToken cancellationToken)
    {
        // Each slot has room for a maximum-size packet: batchSize 255 allocates 255 × 65535 =
        // 16,711,425 bytes, and checked guards the multiplication.
        var packetBuffer = new byte[checked(batchSize * MaximumIpv4PacketBytes)];
        var addresses = new WinDivertAddress[batchSize];
        // Passed by ref; after the call it holds the byte count of the addresses actually filled,
        // which is used to count the packets.
        var addressBytes = (uint)(addresses.Length * AddressBytes);

        if (!WinDivertNative.WinDivertRecvEx(
                _handle,
                packetBuffer,
                (uint)packetBuffer.Length,
                out var received,
                0,
                addresses,
                ref addressBytes,
                IntPtr.Zero))
        {
            var error = Marshal.GetLastWin32Error();
            // Shutdown intentionally cancels a blocking receive. Preserve that as
            // cancellation instead of reporting it as a WinDivert capture fault.
            if (cancellationToken.IsCancellationRequested || error == 995)
            {
                throw new OperationCanceledException(
                    "WinDivert receive stopped.",
                    new WinDivertException("receive.batch", error),
                    cancellationToken);
            }

            throw new WinDivertException("receive.batch", error, $"batch={batchSize}");
        }

        // The packet count comes from the returned address bytes, so 240 bytes gives 3 addresses,
        // capped at the array length.
        var addressCount = Math.Min(addresses.Length, checked((int)addressBytes) / AddressBytes);
        var batch = new List<WinDivertCapturedPacket>(addressCount);
        var readOffset = 0;
        // Packets sit in the buffer without framing, so each packet's size is read from its IPv4
        // header to find where the next begins. The loop stops when the addresses run out or all
        // received bytes are used.
        for (var index = 0; index < addressCount && readOffset < received; index++)
        {
            // If a header is not IPv4, is under 20 bytes, or declares a length past the remaining
            // bytes, the whole batch fails with code 13.
            if (!TryReadIpv4PacketLength(packetBuffer.AsSpan(readOffset, checked((int)received - readOffset)), out var length))
            {
                throw new WinDivertException("receive.parse-batch", 13, $"offset={readOffset}; received={received}");
            }

            batch.Add(new WinDivertCapturedPacket(
                packetBuffer.AsSpan(readOffset, length).ToArray(),
                addresses[index]));
            readOffset += length;
        }

        // Leftover bytes mean the address count and the header lengths disagree, so the batch is
        // rejected instead of dropping the remaining data.
        if (readOffset != received)
        {
            throw new WinDivertException(
                "receive.parse-batch",
                13,
                $"parsed={readOffset}; received={received}; addresses={addressCount}");
        }

        return batch;
    }

    private void SetParameter(WinDivertParameter parameter, ulong value)
    {
        if (!WinDivertNative.WinDivertSetParam(_handle, parameter, value))
        {
            throw new WinDivertException(
                $"configure.{parameter}",
                Marshal.GetLastWin32Error(),
                $"value={value}");
        }
    }

    private void GetParameter(WinDivertParameter parameter, out ulong value)
    {
        if (!WinDivertNative.WinDivertGetParam(_handle, parameter, out value))
        {
            throw new WinDivertException($"query.{parameter}", Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Needs at least 20 bytes and a version nibble of 4, then reads the big-endian total length
    /// from bytes 2 and 3. For example, 0x05 0xDC gives 1500, which is accepted only if 20 ≤ 1500 ≤
    /// the remaining bytes.
    /// </summary>
    private static bool TryReadIpv4PacketLength(ReadOnlySpan<byte> packet, out int length)
    {
        length = 0;
        if (packet.Length < 20 || packet[0] >> 4 != 4)
        {
            return false;
        }

        length = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(2, 2));
        return length >= 20 && length <= packet.Length;
    }
}

/// <summary>
/// Opens sessions with the configured queue length and queue time; the queue size keeps the session
/// default.
/// </summary>
public sealed class WinDivertSessionFactory(IOptions<RawL3ForwarderOptions> options) : IWinDivertSessionFactory
{
    /// <summary>
    /// Value is read once at construction and reused for every Open call.
    /// </summary>
    private readonly RawL3ForwarderOptions _options = options.Value;

    public WinDivertSession Open(string filter) => WinDivertSession.Open(
        filter,
        _options.WinDivertQueueLength,
        _options.WinDivertQueueTimeMs);
}
