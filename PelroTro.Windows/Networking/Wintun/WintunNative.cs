/*
 * Loads wintun.dll at run time and exposes its adapter, session and packet exports as instance
 * methods. Load resolves the DLL path, and the private constructor binds each export to a typed
 * delegate. The wrappers pass handles straight through, except that the close, end and release
 * calls skip zero handles. Callers create an adapter, start a session on it, then receive packets
 * or allocate and send them. Sessions and adapters must be ended and closed before Dispose frees
 * the library, because every delegate points into it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using PelroTro.Core.Configuration;

namespace PelroTro.Windows.Networking.Wintun;

internal sealed class WintunNative : IDisposable
{
    /// <summary>
    /// Module handle from NativeLibrary.Load; every export lookup and the final Free use it.
    /// </summary>
    private readonly IntPtr _libraryHandle;
    private readonly WintunCreateAdapterDelegate _createAdapter;
    private readonly WintunCloseAdapterDelegate _closeAdapter;
    private readonly WintunStartSessionDelegate _startSession;
    private readonly WintunEndSessionDelegate _endSession;
    private readonly WintunGetReadWaitEventDelegate _getReadWaitEvent;
    private readonly WintunReceivePacketDelegate _receivePacket;
    private readonly WintunReleaseReceivePacketDelegate _releaseReceivePacket;
    private readonly WintunAllocateSendPacketDelegate _allocateSendPacket;
    private readonly WintunSendPacketDelegate _sendPacket;

    /// <summary>
    /// All exports are resolved here, so a DLL lacking any one of them fails at construction rather
    /// than on first use.
    /// </summary>
    private WintunNative(IntPtr libraryHandle)
    {
        _libraryHandle = libraryHandle;
        _createAdapter = GetDelegate<WintunCreateAdapterDelegate>("WintunCreateAdapter");
        _closeAdapter = GetDelegate<WintunCloseAdapterDelegate>("WintunCloseAdapter");
        _startSession = GetDelegate<WintunStartSessionDelegate>("WintunStartSession");
        _endSession = GetDelegate<WintunEndSessionDelegate>("WintunEndSession");
        _getReadWaitEvent = GetDelegate<WintunGetReadWaitEventDelegate>("WintunGetReadWaitEvent");
        _receivePacket = GetDelegate<WintunReceivePacketDelegate>("WintunReceivePacket");
        _releaseReceivePacket = GetDelegate<WintunReleaseReceivePacketDelegate>("WintunReleaseReceivePacket");
        _allocateSendPacket = GetDelegate<WintunAllocateSendPacketDelegate>("WintunAllocateSendPacket");
        _sendPacket = GetDelegate<WintunSendPacketDelegate>("WintunSendPacket");
    }

    /// <summary>
    /// An empty or whitespace setting uses wintun.dll beside the application. Otherwise environment
    /// variables are expanded, and a result that is still relative is joined to the application
    /// base directory, so lib\wintun.dll becomes &lt;base&gt;\lib\wintun.dll.
    /// </summary>
    public static WintunNative Load(L3InterfaceOptions options)
    {
        var configuredPath = string.IsNullOrWhiteSpace(options.WintunDllPath)
            ? Path.Combine(AppContext.BaseDirectory, "wintun.dll")
            : Environment.ExpandEnvironmentVariables(options.WintunDllPath);
        if (!Path.IsPathRooted(configuredPath))
        {
            configuredPath = Path.Combine(AppContext.BaseDirectory, configuredPath);
        }

        return new WintunNative(NativeLibrary.Load(configuredPath));
    }

    /// <summary>
    /// The third native argument is a zero pointer, so no specific adapter GUID is requested.
    /// </summary>
    public IntPtr CreateAdapter(string adapterName, string tunnelType)
        => _createAdapter(adapterName, tunnelType, IntPtr.Zero);

    public void CloseAdapter(IntPtr adapterHandle)
    {
        if (adapterHandle != IntPtr.Zero)
        {
            _closeAdapter(adapterHandle);
        }
    }

    /// <summary>
    /// Capacity is passed through unchanged. A zero return means no session started, which
    /// WintunPacketSession reports through IsStarted.
    /// </summary>
    public IntPtr StartSession(IntPtr adapterHandle, uint capacity)
        => _startSession(adapterHandle, capacity);

    public void EndSession(IntPtr sessionHandle)
    {
        if (sessionHandle != IntPtr.Zero)
        {
            _endSession(sessionHandle);
        }
    }

    public IntPtr GetReadWaitEvent(IntPtr sessionHandle)
        => _getReadWaitEvent(sessionHandle);

    /// <summary>
    /// A zero return signals either no packet or an error; the caller reads the last Win32 error to
    /// tell them apart.
    /// </summary>
    public IntPtr ReceivePacket(IntPtr sessionHandle, out uint packetSize)
        => _receivePacket(sessionHandle, out packetSize);

    /// <summary>
    /// Each non-zero pointer from ReceivePacket is handed back here so Wintun can reuse its buffer.
    /// </summary>
    public void ReleaseReceivePacket(IntPtr sessionHandle, IntPtr packet)
    {
        if (packet != IntPtr.Zero)
        {
            _releaseReceivePacket(sessionHandle, packet);
        }
    }

    /// <summary>
    /// Returns a native buffer that the caller fills and then passes to SendPacket; zero means no
    /// buffer was allocated.
    /// </summary>
    public IntPtr AllocateSendPacket(IntPtr sessionHandle, uint packetSize)
        => _allocateSendPacket(sessionHandle, packetSize);

    public void SendPacket(IntPtr sessionHandle, IntPtr packet)
        => _sendPacket(sessionHandle, packet);

    /// <summary>
    /// Frees the library; delegates held by this instance must not be called afterwards.
    /// </summary>
    public void Dispose()
    {
        NativeLibrary.Free(_libraryHandle);
    }

    private TDelegate GetDelegate<TDelegate>(string exportName)
        where TDelegate : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(NativeLibrary.GetExport(_libraryHandle, exportName));
    }

    /// <summary>
    /// Names are marshalled as UTF-16 strings. SetLastError on every delegate keeps the native
    /// error readable through Marshal.GetLastWin32Error after a failed call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
    private delegate IntPtr WintunCreateAdapterDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string name,
        [MarshalAs(UnmanagedType.LPWStr)] string tunnelType,
        IntPtr requestedGuid);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate void WintunCloseAdapterDelegate(IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate IntPtr WintunStartSessionDelegate(IntPtr adapter, uint capacity);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate void WintunEndSessionDelegate(IntPtr session);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate IntPtr WintunGetReadWaitEventDelegate(IntPtr session);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate IntPtr WintunReceivePacketDelegate(IntPtr session, out uint packetSize);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate void WintunReleaseReceivePacketDelegate(IntPtr session, IntPtr packet);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate IntPtr WintunAllocateSendPacketDelegate(IntPtr session, uint packetSize);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate void WintunSendPacketDelegate(IntPtr session, IntPtr packet);
}
