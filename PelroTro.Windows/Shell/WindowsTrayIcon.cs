/*
 * Shows a notification-area icon whose image and tooltip follow a connection tracker's snapshots,
 * with an open/exit context menu and balloon notices. The constructor renders one icon per
 * TrayConnectionState up front, so UpdateStatus only swaps among prebuilt icons. BindConnection
 * subscribes to the tracker's Changed event, and each change is marshalled onto the given
 * dispatcher before the snapshot is read. All balloon notices share one pending click action,
 * which each notice replaces or clears and a balloon click consumes once. Dispose unsubscribes,
 * hides the icon and releases the menu and every rendered icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Threading;
using System.Windows.Forms;

namespace PelroTro.Windows.Shell;

public sealed class WindowsTrayIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// Filled once in the constructor with one icon per enum value; these icons are owned here and
    /// disposed in Dispose.
    /// </summary>
    private readonly Dictionary<TrayConnectionState, Icon> _statusIcons = new();
    private TrayConnectionSnapshot? _status;
    private TrayConnectionTracker? _tracker;
    private Dispatcher? _dispatcher;
    private bool _disposed;
    /// <summary>
    /// Click action for the most recent balloon; the click handler clears it, so it runs at most
    /// once.
    /// </summary>
    private Action? _notificationClick;

    public WindowsTrayIcon(string toolTip, Action showWindow, Action exitApplication)
    {
        _menu = new ContextMenuStrip();
        _menu.Items.Add("Открыть", null, (_, _) => showWindow());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Выйти", null, (_, _) => exitApplication());

        var executablePath = Environment.ProcessPath;
        // The base icon is disposed when the constructor returns, and only the rendered icons are
        // kept; the clone keeps that disposal off the shared SystemIcons instance.
        using var baseIcon = string.IsNullOrWhiteSpace(executablePath)
            ? (Icon)SystemIcons.Application.Clone()
            : Icon.ExtractAssociatedIcon(executablePath) ?? (Icon)SystemIcons.Application.Clone();
        foreach (var state in Enum.GetValues<TrayConnectionState>())
        {
            _statusIcons[state] = TrayStatusIconRenderer.Create(
                baseIcon,
                state,
                Math.Max(32, SystemInformation.SmallIconSize.Width));
        }

        _notifyIcon = new NotifyIcon
        {
            Text = toolTip.Length <= 63 ? toolTip : toolTip[..63],
            Icon = _statusIcons[TrayConnectionState.Waiting],
            ContextMenuStrip = _menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => showWindow();
        _notifyIcon.BalloonTipClicked += (_, _) =>
        {
            // The action is taken and cleared before invoking, so a repeated click cannot run it
            // twice.
            var action = _notificationClick;
            _notificationClick = null;
            try
            {
                action?.Invoke();
            }
            catch
            {
                // A notification click must never take the shell down.
            }
        };
    }

    public void BindConnection(TrayConnectionTracker tracker, Dispatcher dispatcher)
    {
        if (_disposed)
        {
            return;
        }

        // Rebinding detaches the previous tracker so it no longer drives this icon.
        if (_tracker is not null)
        {
            _tracker.Changed -= OnConnectionChanged;
        }

        _tracker = tracker;
        _dispatcher = dispatcher;
        tracker.Changed += OnConnectionChanged;
        // Applies the current snapshot at once instead of waiting for the next change.
        OnConnectionChanged(this, EventArgs.Empty);
    }

    private void OnConnectionChanged(object? sender, EventArgs e)
    {
        if (_disposed || _dispatcher is null || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Changed may fire on any thread; the call is queued onto the dispatcher thread, where the
        // disposal and shutdown checks run again.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(() => OnConnectionChanged(sender, e)));
            return;
        }

        if (_tracker is not null)
        {
            // The snapshot is read when the queued call runs, so several queued calls all apply
            // the latest state.
            UpdateStatus(_tracker.Snapshot);
        }
    }

    public void UpdateStatus(TrayConnectionSnapshot status)
    {
        // A status equal to the last applied one under its == comparison changes nothing.
        if (_disposed || _status == status)
        {
            return;
        }

        // On the first call _status is null, so the icon is always set; later calls swap it only
        // when the state differs.
        if (_status?.State != status.State)
        {
            _notifyIcon.Icon = _statusIcons[status.State];
        }

        _notifyIcon.Text = status.ToolTip;
        _status = status;
    }

    public void ShowTransferNotice(string message, bool hasErrors, Action showFiles)
    {
        if (_disposed)
        {
            return;
        }

        // Replaces any pending click action from an earlier notice.
        _notificationClick = showFiles;
        _notifyIcon.BalloonTipTitle = "PelroTro · передача файлов";
        _notifyIcon.BalloonTipText = message.Length > 240 ? message[..240] : message;
        _notifyIcon.BalloonTipIcon = hasErrors ? ToolTipIcon.Warning : ToolTipIcon.Info;
        _notifyIcon.ShowBalloonTip(6000);
    }

    public void ShowMandatoryAccessWarning(string message)
    {
        if (_disposed)
        {
            return;
        }

        // Clearing makes a click on this warning run nothing.
        _notificationClick = null;
        _notifyIcon.BalloonTipTitle = "PelroTro · ограничение времени Free";
        _notifyIcon.BalloonTipText = message.Length > 240 ? message[..240] : message;
        _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
        try
        {
            _notifyIcon.ShowBalloonTip(8000);
        }
        catch (Win32Exception)
        {
            // Notifications are helpful, but access enforcement must never depend on them.
        }
    }

    public void ShowSessionEventNotice(string message)
    {
        if (_disposed)
        {
            return;
        }

        // A passive connection toast must never steal a later unrelated
        // notification's click action.
        _notificationClick = null;
        _notifyIcon.BalloonTipTitle = "PelroTro · подключение";
        _notifyIcon.BalloonTipText = message.Length > 240 ? message[..240] : message;
        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        try
        {
            _notifyIcon.ShowBalloonTip(5000);
        }
        catch (Win32Exception)
        {
            // Transfer/session notices are informational only; access enforcement
            // must never depend on a balloon tooltip reaching Explorer.
        }
    }

    /// <summary>
    /// Reports failure through the return value and error message instead of throwing, and clears
    /// the pending click when showing fails.
    /// </summary>
    public bool TryShowClientOnlineNotice(
        string displayName,
        string displayId,
        Action activateClient,
        out string? error)
    {
        error = null;
        if (_disposed)
        {
            error = "Tray icon is disposed.";
            return false;
        }

        try
        {
            // The client notice is an explicit action prompt, so its click may
            // take precedence over any older, ignorable passive connection toast.
            _notificationClick = activateClient;
            _notifyIcon.BalloonTipTitle = "PelroTro · клиент в сети";
            // An empty id gives just the name; an id of "123" gives the name, a line break, then
            // "123".
            var id = string.IsNullOrWhiteSpace(displayId) ? "" : "\n" + displayId;
            var text = displayName + id;
            _notifyIcon.BalloonTipText = text.Length > 240 ? text[..240] : text;
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(6000);
            return true;
        }
        catch (Exception ex)
        {
            _notificationClick = null;
            error = ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so any change already queued on the dispatcher returns early.
        _disposed = true;
        if (_tracker is not null)
        {
            _tracker.Changed -= OnConnectionChanged;
        }
        _tracker = null;
        _dispatcher = null;
        _notificationClick = null;
        // Removes the icon from the notification area before releasing it.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        // Rendered icons are released only after the notify icon that displays them is disposed.
        foreach (var icon in _statusIcons.Values)
        {
            icon.Dispose();
        }
        _statusIcons.Clear();
    }
}
