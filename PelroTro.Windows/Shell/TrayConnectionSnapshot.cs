namespace PelroTro.Windows.Shell;

/// <summary>What the tray icon shows: the connection state and its tooltip (at most 63 characters).</summary>
public sealed record TrayConnectionSnapshot(TrayConnectionState State, string ToolTip);
