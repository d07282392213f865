using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelroTro.Privileged;
using PelroTro.Windows.Power;
using PelroTro.Windows.Privileged;

namespace PelroTro.PrivilegedService.Power;

/// <summary>
/// Keep-awake for Gateway applications: while any Gateway owner asks for it the service holds a
/// system-required power request and sets the lid-close action of the active power scheme to "do nothing".
/// The original lid policy is saved in the protected state folder first, so that a crash is repaired on the
/// next start (or by <c>power.recover</c>).
/// </summary>
internal sealed class PrivilegedPowerBackend : IAsyncDisposable
{
    /// <summary>
    /// The GUIDs are passed by ref to powrprof, so each call copies them into locals first and
    /// these static fields stay readonly.
    /// </summary>
    private static readonly Guid ButtonSubgroup = new("4f971e89-eebd-4455-a8de-9e59040e7347");
    private static readonly Guid LidCloseAction = new("5ca83367-6e45-459f-a27b-476b1d01c936");

    private readonly string _overridePath;
    private readonly ILogger _logger;
    /// <summary>
    /// _gate serializes every operation, so acquire, release and the override file never
    /// interleave. _owners also has its own lock because HasActiveRequests is read from outside the
    /// gate by the admission check.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<NetworkClientIdentity> _owners = [];
    /// <summary>
    /// Zero means no power request is held. Release checks only this field, so Acquire assigns it
    /// only after the request is both created and set.
    /// </summary>
    private IntPtr _request;

    public PrivilegedPowerBackend(string stateDirectory, ILoggerFactory loggerFactory)
    {
        _overridePath = Path.Combine(stateDirectory, "power-lid-override.json");
        _logger = loggerFactory.CreateLogger<PrivilegedPowerBackend>();
    }

    public bool HasActiveRequests
    {
        get
        {
            lock (_owners) return _owners.Count != 0;
        }
    }

    /// <summary>
    /// Only Gateway owners may call this. Enable is idempotent per owner, and the first owner
    /// acquires the request and the lid override. Recover restores the saved lid policy only while
    /// nobody holds keep-awake, so it cannot undo an active override. Status changes nothing. The
    /// response reports whether this owner is registered after the operation, plus the events it
    /// produced.
    /// </summary>
    public async Task<JsonElement> ExecuteAsync(string operation, NetworkClientIdentity owner, JsonElement payload,
        CancellationToken token)
    {
        if (owner.Role != PrivilegedRole.Gateway)
            throw new UnauthorizedAccessException("Keep-awake belongs to Gateway.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var events = new List<PowerLifecycleEvent>();
            switch (operation)
            {
                case "power.enable":
                    if (!Contains(owner))
                    {
                        // Acquire runs before the owner is added. If it throws, the owner is not
                        // recorded and the count stays zero, so a later enable retries the
                        // acquisition.
                        if (!HasActiveRequests) Acquire(events);
                        lock (_owners) _owners.Add(owner);
                    }

                    break;
                case "power.disable":
                    Remove(owner, events);
                    break;
                case "power.recover":
                    if (!HasActiveRequests) RestoreSavedOverride(events);
                    break;
                case "power.status":
                    break;
                default:
                    throw new ArgumentException("Unsupported privileged operation.");
            }

            return BrokerContract.Element(new PowerOperationResponse(Contains(owner), events.ToArray()));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called when a peer disappears. Events are discarded because no caller receives them. An
    /// owner that is not registered is a no-op.
    /// </summary>
    public async Task ReleaseOwnerAsync(NetworkClientIdentity owner)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Remove(owner, []);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs at service start, before peers are served. An override file left on disk means the
    /// previous run ended while the lid policy was overridden.
    /// </summary>
    public async Task RecoverProtectedStateAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RestoreSavedOverride([]);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Clears every owner and releases unconditionally, so shutdown restores the lid policy even
    /// while owners remain.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_owners) _owners.Clear();
            Release([]);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool Contains(NetworkClientIdentity owner)
    {
        lock (_owners) return _owners.Contains(owner);
    }

    private void Remove(NetworkClientIdentity owner, List<PowerLifecycleEvent> events)
    {
        bool last;
        // Only the removal that empties the set releases. Removing an unknown owner, or an owner
        // that is not the last one, leaves the request held.
        lock (_owners) last = _owners.Remove(owner) && _owners.Count == 0;
        if (last) Release(events);
    }

    /// <summary>
    /// A failure to override the lid is reported as a warning event and does not undo the power
    /// request, so keep-awake still works with the lid policy unchanged.
    /// </summary>
    private void Acquire(List<PowerLifecycleEvent> events)
    {
        var context = new ReasonContext
        {
            Version = 0, Flags = 1,
            SimpleReasonString = Marshal.StringToHGlobalUni("PelroTro Gateway обслуживает удалённый доступ.")
        };
        try
        {
            var request = PowerCreateRequest(ref context);
            // Both values are treated as a failed create.
            if (request == IntPtr.Zero || request == new IntPtr(-1))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows power request could not be created.");
            if (!PowerSetRequest(request, 1))
            {
                // The error is read before CloseHandle, which may overwrite the last-error value.
                var error = Marshal.GetLastWin32Error();
                CloseHandle(request);
                throw new Win32Exception(error, "Windows power request could not be set.");
            }

            _request = request;
        }
        finally
        {
            // Freed on every path, including the failures above.
            Marshal.FreeHGlobal(context.SimpleReasonString);
        }

        events.Add(new PowerLifecycleEvent("power-request.enabled",
            "Служба удерживает Windows от сна, пока Gateway обслуживает доступ.", "info", null));
        try
        {
            OverrideLid(events);
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(error, "Lid-close policy could not be overridden.");
            events.Add(new PowerLifecycleEvent("lid-policy.failed",
                "Не удалось отключить сон при закрытии крышки: " + error.Message, "warning", error.GetType().Name));
        }
    }

    private void Release(List<PowerLifecycleEvent> events)
    {
        if (_request != IntPtr.Zero)
        {
            PowerClearRequest(_request, 1);
            CloseHandle(_request);
            _request = IntPtr.Zero;
            events.Add(new PowerLifecycleEvent("power-request.released",
                "Служба больше не удерживает Windows от сна.", "info", null));
        }

        RestoreSavedOverride(events);
    }

    private void OverrideLid(List<PowerLifecycleEvent> events)
    {
        // An existing file already holds the original policy, possibly from an unrecovered earlier
        // run. Returning keeps it, instead of saving the overridden value over it.
        if (File.Exists(_overridePath)) return;
        var scheme = ActiveScheme();
        var subgroup = ButtonSubgroup;
        var setting = LidCloseAction;
        Check(PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out var ac));
        Check(PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out var dc));
        // The file is written to a temp path and then moved into place, so a crash never leaves
        // partial JSON. It must exist before WriteLid changes the policy, otherwise a crash in
        // between would lose the original values.
        var temp = _overridePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new LidOverride(scheme, ac, dc)));
        File.Move(temp, _overridePath, true);
        WriteLid(scheme, 0, 0);
        events.Add(new PowerLifecycleEvent("lid-policy.overridden",
            "Закрытие крышки не переводит компьютер в сон, пока Gateway работает.", "info", null));
    }

    /// <summary>
    /// When there is no file, there is nothing to restore. The file is deleted only after both
    /// values are written back. On failure it is kept, so a later recover or start can retry.
    /// </summary>
    private void RestoreSavedOverride(List<PowerLifecycleEvent> events)
    {
        if (!File.Exists(_overridePath)) return;
        try
        {
            var saved = JsonSerializer.Deserialize<LidOverride>(File.ReadAllBytes(_overridePath))
                        ?? throw new InvalidDataException("Saved lid policy is empty.");
            WriteLid(saved.Scheme, saved.AcAction, saved.DcAction);
            File.Delete(_overridePath);
            events.Add(new PowerLifecycleEvent("lid-policy.restored",
                "Восстановлено прежнее действие при закрытии крышки.", "info", null));
        }
        catch (Exception error) when (error is Win32Exception or IOException or JsonException or InvalidDataException)
        {
            _logger.LogWarning(error, "Saved lid-close policy could not be restored.");
            events.Add(new PowerLifecycleEvent("lid-policy.restore-failed",
                "Не удалось восстановить действие при закрытии крышки: " + error.Message, "error",
                error.GetType().Name));
        }
    }

    private static void WriteLid(Guid scheme, uint ac, uint dc)
    {
        var subgroup = ButtonSubgroup;
        var setting = LidCloseAction;
        Check(PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, ac));
        Check(PowerWriteDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, dc));
        var active = ActiveScheme();
        // Re-activating the scheme makes the written values take effect. A scheme that is not
        // active only stores them.
        if (active == scheme) Check(PowerSetActiveScheme(IntPtr.Zero, ref scheme));
    }

    private static Guid ActiveScheme()
    {
        Check(PowerGetActiveScheme(IntPtr.Zero, out var pointer));
        try
        {
            return Marshal.PtrToStructure<Guid>(pointer);
        }
        finally
        {
            // PowerGetActiveScheme allocates the GUID buffer, which is freed here after the GUID
            // is copied out.
            LocalFree(pointer);
        }
    }

    private static void Check(uint result)
    {
        // powrprof returns the Win32 error code directly, with 0 meaning success, instead of
        // setting last error.
        if (result != 0) throw new Win32Exception((int)result);
    }

    private sealed record LidOverride(Guid Scheme, uint AcAction, uint DcAction);

    [StructLayout(LayoutKind.Sequential)]
    private struct ReasonContext
    {
        public uint Version, Flags;
        public IntPtr SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerSetRequest(IntPtr request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerClearRequest(IntPtr request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup,
        ref Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup,
        ref Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup,
        ref Guid setting, uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup,
        ref Guid setting, uint value);
}
