/*
 * Three application modes; Master is the zero default value.
 */
namespace PelroTro.Core.Configuration;

public enum ApplicationMode
{
    Master,
    Gateway,
    Full
}
