namespace PelroTro.Windows.Networking;

public interface IPowerShellCommandRunner
{
    Task<PowerShellCommandResult> RunAsync(string command, CancellationToken cancellationToken = default);
}
