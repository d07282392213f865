/*
 * Contract for taking one ProcessResourceSnapshot sample per Read call.
 */
namespace PelroTro.Transport.Diagnostics;

public interface IProcessResourceSampler
{
    ProcessResourceSnapshot Read();
}
