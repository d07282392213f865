using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PelroTro.Privileged.Installation;

/// <summary>Requires that only SYSTEM, Administrators or TrustedInstaller can modify a path.</summary>
[SupportedOSPlatform("windows")]
public static class NativeTrustedAcl
{
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    // GENERIC_WRITE, GENERIC_ALL, write data/append/EA/attributes, delete child, DELETE, WRITE_OWNER, WRITE_DAC.
    private const long Modifying = 0x40000000 | 0x10000000 | 2 | 4 | 0x10 | 0x40 | 0x100 | 0x10000 | 0x80000 | 0x40000;

    public static void Require(string path)
    {
        FileSystemSecurity security = Directory.Exists(path)
            ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access)
            : new FileInfo(path).GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsTrusted(owner))
            throw new UnauthorizedAccessException("Protected path has an untrusted owner: " + path);
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || descriptor.DiscretionaryAcl is null)
            throw new UnauthorizedAccessException("Protected path has no access control list: " + path);
        foreach (var ace in descriptor.DiscretionaryAcl)
        {
            if ((ace.AceFlags & AceFlags.InheritOnly) != 0) continue;
            if (ace is not QualifiedAce qualified)
                throw new UnauthorizedAccessException("Protected path has an unsupported access entry: " + path);
            if (qualified.AceQualifier == AceQualifier.AccessAllowed && (qualified.AccessMask & Modifying) != 0
                && !IsTrusted(qualified.SecurityIdentifier))
                throw new UnauthorizedAccessException("Protected path can be modified by an untrusted account: " + path);
        }
    }

    internal static bool IsTrusted(SecurityIdentifier sid) => sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
        || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.Value == TrustedInstallerSid;
}
