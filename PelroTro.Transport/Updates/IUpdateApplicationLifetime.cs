namespace PelroTro.Transport.Updates;

/// <summary>
/// Closes the graphical shell only after the Service has accepted authenticated update installation.
/// </summary>
/// <remarks>
/// Test mode deliberately does not implement this contract because no installer claim can be made.
/// </remarks>
public interface IUpdateApplicationLifetime
{
    /// <summary>
    /// Requests an orderly shutdown without terminating unrelated processes.
    /// </summary>
    void RequestShutdownForUpdate();
}
