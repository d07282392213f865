/*
 * Wraps one Wintun session on an adapter handle and turns the native receive and send-buffer calls
 * into byte-array reads and writes. The session starts in the constructor and ends in Dispose.
 * Callers poll TryReadPacket, and when it returns null they can wait on WaitForPacketAsync. That
 * method blocks a pool thread on the session's read event until either a packet or cancellation
 * arrives.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace PelroTro.Windows.Networking.Wintun;

internal sealed class WintunPacketSession : IDisposable
{
    private readonly WintunNative _native;
    private readonly IntPtr _sessionHandle;
    private WaitHandle? _readWaitHandle;
    private bool _disposed;

    public WintunPacketSession(WintunNative native, IntPtr adapterHandle, uint capacity)
    {
        _native = native;
        // A failed start leaves the handle zero. The object is still built, IsStarted is false,
        // and reads, writes and waits throw.
        _sessionHandle = native.StartSession(adapterHandle, capacity);
    }

    public bool IsStarted => _sessionHandle != IntPtr.Zero;

    public byte[]? TryReadPacket()
    {
        ThrowIfDisposed();
        if (_sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("Wintun session не запущена.");
        }

        var packet = _native.ReceivePacket(_sessionHandle, out var packetSize);
        if (packet == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // Last error 259 yields null instead of an exception; any other code throws
            // Win32Exception.
            if (error == 259)
            {
                return null;
            }

            throw new Win32Exception(error, "Не удалось прочитать пакет из Wintun.");
        }

        try
        {
            var payload = new byte[(int)packetSize];
            Marshal.Copy(packet, payload, 0, payload.Length);
            return payload;
        }
        finally
        {
            // The release runs even if the allocation or copy throws, so the native buffer is
            // always handed back.
            _native.ReleaseReceivePacket(_sessionHandle, packet);
        }
    }

    public bool TryWritePacket(byte[] packet)
    {
        ThrowIfDisposed();
        if (_sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("Wintun session не запущена.");
        }
        // Rejects empty packets and packets longer than 65535 bytes before touching native memory.
        if (packet.Length is 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(packet), "Размер IP-пакета должен быть от 1 до 65535 байт.");
        }

        var nativePacket = _native.AllocateSendPacket(_sessionHandle, (uint)packet.Length);
        if (nativePacket == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // Last error 111 returns false instead of throwing; any other code throws
            // Win32Exception.
            if (error == 111)
            {
                return false;
            }

            throw new Win32Exception(error, "Не удалось выделить буфер отправки Wintun.");
        }

        Marshal.Copy(packet, 0, nativePacket, packet.Length);
        _native.SendPacket(_sessionHandle, nativePacket);
        return true;
    }

    public WaitHandle GetReadWaitHandle()
    {
        ThrowIfDisposed();
        if (_readWaitHandle is not null)
        {
            return _readWaitHandle;
        }

        // The session owns the native event, so the wrapper is created with ownsHandle false and
        // disposing it leaves the event open. The wrapper is built once and cached.
        var eventHandle = _native.GetReadWaitEvent(_sessionHandle);
        _readWaitHandle = new EventWaitHandle(initialState: false, mode: EventResetMode.AutoReset)
        {
            SafeWaitHandle = new SafeWaitHandle(eventHandle, ownsHandle: false)
        };
        return _readWaitHandle;
    }

    public async ValueTask<bool> WaitForPacketAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (_sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("Wintun session не запущена.");
        }

        var waitHandle = GetReadWaitHandle();
        // WaitAny returning index 0 means the read event fired and gives true; index 1 means the
        // token was cancelled and gives false. A token that is already cancelled before the task
        // starts makes Task.Run cancel instead.
        return await Task.Run(
            () => WaitHandle.WaitAny([waitHandle, cancellationToken.WaitHandle]) == 0,
            cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The cached wait handle is disposed before the session ends. A second Dispose returns
        // early.
        _readWaitHandle?.Dispose();
        _native.EndSession(_sessionHandle);
        _disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WintunPacketSession));
        }
    }
}
