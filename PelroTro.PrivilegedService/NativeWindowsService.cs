/*
 * Hosts the service body under the Service Control Manager. Run blocks inside the dispatcher,
 * which calls ServiceMain. ServiceMain registers Handler, reports START_PENDING, runs the body to
 * completion and then reports STOPPED with the exit code. Handler turns STOP and SHUTDOWN into
 * cancellation, answers INTERROGATE with the last state, and forwards the two custom controls to
 * the maintenance callbacks. Every status change goes through Report, which serialises state
 * transitions under one lock.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PelroTro.PrivilegedService;

/// <summary>
/// Runs the service body under the Service Control Manager dispatcher (advapi32). The service reports
/// RUNNING once the body calls <c>ready</c>; STOP and SHUTDOWN cancel the body. The installer's custom
/// controls reserve maintenance (refused while sessions, keep-awake or updates are active) and complete it.
/// </summary>
internal sealed class NativeWindowsService(
    Func<CancellationToken, Action, Task> run,
    Func<bool> tryReserveMaintenance,
    Action completeMaintenance)
{
    /// <summary>
    /// The same name goes into the dispatcher table and into the handler registration.
    /// </summary>
    internal const string ServiceName = "PelroTro.Privileged";
    /// <summary>
    /// Custom service control codes must lie in the range 128 to 255.
    /// </summary>
    internal const int ReserveMaintenanceControl = 128;
    internal const int CompleteMaintenanceControl = 129;

    private const int ServiceWin32OwnProcess = 0x10;
    private const int StateStopped = 1, StateStartPending = 2, StateStopPending = 3, StateRunning = 4;
    private const int ControlStop = 1, ControlInterrogate = 4, ControlShutdown = 5;
    private const int AcceptStop = 1, AcceptShutdown = 4;
    private const int NoError = 0, ErrorBusy = 170, ErrorCallNotImplemented = 120, ErrorServiceSpecific = 1066;

    private readonly CancellationTokenSource _stop = new();
    private readonly object _statusGate = new();
    private ServiceMainCallback? _main;
    private HandlerExCallback? _handler;
    private IntPtr _statusHandle;
    private int _state = StateStartPending;
    private int _checkPoint;
    private int _exitCode;

    /// <summary>
    /// Native code holds function pointers to these delegates. They are kept in fields and held
    /// alive past the blocking dispatcher call so the collector cannot free them while the Service
    /// Control Manager can still call them.
    /// </summary>
    public int Run()
    {
        _main = ServiceMain;
        _handler = Handler;
        var table = new[]
        {
            new ServiceTableEntry { ServiceName = ServiceName, ServiceProc = Marshal.GetFunctionPointerForDelegate(_main) },
            new ServiceTableEntry()
        };
        // The call blocks until the service stops, and it fails when the process was not started
        // by the Service Control Manager. The table is terminated by an empty entry.
        if (!StartServiceCtrlDispatcher(table))
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "The PelroTro backend must be started by Windows Service Control Manager.");
        GC.KeepAlive(_main);
        GC.KeepAlive(_handler);
        return _exitCode;
    }

    private void ServiceMain(int argc, IntPtr argv)
    {
        // Without a status handle nothing can be reported, so registration failure only records
        // exit code 1.
        _statusHandle = RegisterServiceCtrlHandlerEx(ServiceName, _handler!, IntPtr.Zero);
        if (_statusHandle == IntPtr.Zero)
        {
            _exitCode = 1;
            return;
        }

        Report(StateStartPending, 30000);
        try
        {
            // The body runs synchronously on the dispatcher's thread. Cancellation after STOP is a
            // normal end; any other exception sets exit code 1, which STOPPED then reports as a
            // service-specific error.
            run(_stop.Token, () => Report(StateRunning, 0)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            _exitCode = 1;
        }

        Report(StateStopped, 0);
    }

    private int Handler(int control, int eventType, IntPtr eventData, IntPtr context)
    {
        switch (control)
        {
            case ControlStop or ControlShutdown:
                Report(StateStopPending, 30000);
                _stop.Cancel();
                return NoError;
            case ControlInterrogate:
                Report(Volatile.Read(ref _state), 0);
                return NoError;
            case ReserveMaintenanceControl:
                // Answering busy tells the installer that maintenance could not be reserved.
                return tryReserveMaintenance() ? NoError : ErrorBusy;
            case CompleteMaintenanceControl:
                completeMaintenance();
                return NoError;
            default:
                return ErrorCallNotImplemented;
        }
    }

    /// <summary>
    /// STOPPED is final. A late ready call during STOP_PENDING cannot move the service back to
    /// RUNNING, so a STOP that arrives mid-start stays pending until STOPPED. Stop and shutdown are
    /// accepted only while RUNNING. Each pending report raises the checkpoint so the Service
    /// Control Manager sees progress, for example 1 at start and 2 at the first stop.
    /// </summary>
    private void Report(int state, int waitHint)
    {
        lock (_statusGate)
        {
            if (_state == StateStopped || (_state == StateStopPending && state == StateRunning)) return;
            _state = state;
            var status = new ServiceStatus
            {
                ServiceType = ServiceWin32OwnProcess,
                CurrentState = state,
                ControlsAccepted = state is StateRunning ? AcceptStop | AcceptShutdown : 0,
                Win32ExitCode = state == StateStopped && _exitCode != 0 ? ErrorServiceSpecific : NoError,
                ServiceSpecificExitCode = state == StateStopped ? _exitCode : 0,
                CheckPoint = state is StateStartPending or StateStopPending ? ++_checkPoint : 0,
                WaitHint = waitHint
            };
            SetServiceStatus(_statusHandle, ref status);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ServiceMainCallback(int argc, IntPtr argv);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int HandlerExCallback(int control, int eventType, IntPtr eventData, IntPtr context);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        public string? ServiceName;
        public IntPtr ServiceProc;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint,
            WaitHint;
    }

    [DllImport("advapi32.dll", EntryPoint = "StartServiceCtrlDispatcherW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartServiceCtrlDispatcher([In] ServiceTableEntry[] table);

    [DllImport("advapi32.dll", EntryPoint = "RegisterServiceCtrlHandlerExW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern IntPtr RegisterServiceCtrlHandlerEx(string name, HandlerExCallback handler, IntPtr context);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus status);
}
