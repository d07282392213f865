using System;
using System.Text.RegularExpressions;

namespace PelroTro.Core.Identity;

/// <summary>
/// Engineer must stay a distinct logical endpoint even when it shares Windows
/// with Gateway. The suffix is deterministic and does not expose a secret.
/// </summary>
public sealed class EngineerDeviceIdentityProvider : IDeviceIdentityProvider
{
    private readonly DeviceIdentity _identity;

    public EngineerDeviceIdentityProvider(IDeviceIdentityProvider baseProvider)
    {
        BaseIdentity = baseProvider.GetIdentity();
        // Only "gw_" plus exactly 24 lowercase hex digits is accepted. \z rejects a trailing
        // newline, which $ would let through.
        if (!Regex.IsMatch(BaseIdentity.DeviceId, "^gw_[0-9a-f]{24}\\z", RegexOptions.CultureInvariant))
        {
            throw new InvalidOperationException("Engineer requires a canonical Windows base identity.");
        }
        // The suffix always produces the same id for the same base. It never equals a valid base
        // id, because the base pattern ends right after the hex.
        _identity = BaseIdentity with { DeviceId = BaseIdentity.DeviceId + "_engineer" };
    }

    public DeviceIdentity BaseIdentity { get; }

    public DeviceIdentity GetIdentity() => _identity;
}
