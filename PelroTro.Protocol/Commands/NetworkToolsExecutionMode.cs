namespace PelroTro.Protocol.Commands;

/// <summary>Foreground requests report one final result; background requests report a first snapshot and keep running.</summary>
public enum NetworkToolsExecutionMode
{
    Foreground = 0,
    Background
}
