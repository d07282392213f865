namespace PelroTro.Privileged;

/// <summary>Which PelroTro product a privileged-service caller belongs to.</summary>
public enum PrivilegedRole
{
    Engineer,
    Gateway,
    Client
}
