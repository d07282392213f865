/*
 * Exposes one flag telling whether the restart should start hidden.
 */
namespace PelroTro.Transport.Updates;

public interface IUpdateRestartContext
{
    bool ShouldRestartHidden { get; }
}
