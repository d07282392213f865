namespace PelroTro.Windows.Power;

/// <summary>The active power scheme and its lid-close actions on mains (AC) and battery (DC).</summary>
public sealed record WindowsLidPolicySnapshot(
    Guid SchemeId,
    uint AcAction,
    uint DcAction);
