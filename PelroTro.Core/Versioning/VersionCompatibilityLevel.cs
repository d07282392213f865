/*
 * Four levels of version compatibility, from Exact down to Unknown.
 */
namespace PelroTro.Core.Versioning;

public enum VersionCompatibilityLevel
{
    Exact,
    Compatible,
    Warning,
    Unknown
}
