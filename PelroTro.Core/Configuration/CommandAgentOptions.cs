namespace PelroTro.Core.Configuration;

/// <summary>Remote command agent settings: section "CommandAgent".</summary>
public sealed class CommandAgentOptions
{
    public const string SectionName = "CommandAgent";

    public bool Enabled { get; set; } = true;

    /// <summary>Seconds between polls for queued commands (the agent clamps it to 2..300).</summary>
    public int PollIntervalSeconds { get; set; } = 5;

    public CommandExecutionPolicy CommandPolicy { get; set; } = CommandExecutionPolicy.Manual;

    /// <summary>Policy for remote update preparation commands.</summary>
    public CommandExecutionPolicy UpdatePolicy { get; set; } = CommandExecutionPolicy.Manual;
}
