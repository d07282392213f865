namespace PelroTro.Windows.Shell;

/// <summary>Follows one connection for the tray icon and raises <see cref="Changed"/> when what it shows changes.</summary>
public sealed class TrayConnectionTracker
{
    /// <summary>
    /// Longer tooltips become 62 chars plus "…", e.g. 70 chars become 63.
    /// </summary>
    private const int MaxToolTipLength = 63;
    private readonly object _gate = new();
    private readonly TrayApplicationRole _role;
    private TrayConnectionSnapshot _snapshot;

    public TrayConnectionTracker(TrayApplicationRole role)
    {
        _role = role;
        // The initial state raises no event.
        _snapshot = Build(TrayConnectionState.Waiting, null);
    }

    public event EventHandler? Changed;

    public TrayConnectionSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return _snapshot;
            }
        }
    }

    public void BeginConnection(string label) => Set(TrayConnectionState.Connecting, label);

    public void MarkConnected(string label) => Set(TrayConnectionState.Connected, label);

    public void FailConnection(string message) => Set(TrayConnectionState.Error, message);

    public void EndConnection() => Set(TrayConnectionState.Waiting, null);

    private void Set(TrayConnectionState state, string? detail)
    {
        var next = Build(state, detail);
        lock (_gate)
        {
            // Record equality means an unchanged state and text raise no event.
            if (_snapshot == next)
            {
                return;
            }

            _snapshot = next;
        }

        // Raised outside the lock on the caller's thread, so handlers may read Snapshot.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private TrayConnectionSnapshot Build(TrayConnectionState state, string? detail)
    {
        var product = _role == TrayApplicationRole.Engineer ? "PelroTro · инженер" : "PelroTro · клиент";
        var text = state switch
        {
            TrayConnectionState.Connecting => "подключение",
            TrayConnectionState.Connected => "подключено",
            TrayConnectionState.Error => "ошибка",
            _ => "ожидание подключения"
        };
        if (!string.IsNullOrWhiteSpace(detail))
        {
            // Line breaks become spaces so the tooltip stays on one line.
            text += ": " + detail.ReplaceLineEndings(" ").Trim();
        }

        var toolTip = product + " — " + text;
        return new TrayConnectionSnapshot(state, toolTip.Length <= MaxToolTipLength ? toolTip : toolTip[..(MaxToolTipLength - 1)] + "…");
    }
}
