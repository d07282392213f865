namespace PelroTro.PrivilegedService.Updates;

/// <summary>
/// A release swapped into the product folder but not yet confirmed. A class on purpose: the store keeps it in a
/// set while <see cref="Completed"/> changes, so identity must not depend on its state.
/// </summary>
public sealed class AppliedPrivilegedUpdate(PreparedPrivilegedUpdate prepared, bool hadPreviousInstallation)
{
    public PreparedPrivilegedUpdate Prepared { get; } = prepared;

    public bool HadPreviousInstallation { get; } = hadPreviousInstallation;

    public string Role => Prepared.Role;

    /// <summary>
    /// The only mutable member. Because identity is the reference, changing it does not disturb the
    /// instance's place in a set.
    /// </summary>
    public bool Completed { get; set; }
}
