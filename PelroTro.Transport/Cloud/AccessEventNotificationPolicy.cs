/*
 * Returns true when disabled; otherwise only when the server allows and the level is Free or Plus.
 */
namespace PelroTro.Transport.Cloud;

public static class AccessEventNotificationPolicy
{
    public static bool Allows(bool enabled, string? confirmedLevel, bool serverAllows = true)
        => !enabled || serverAllows && confirmedLevel is "Free" or "Plus";
}
