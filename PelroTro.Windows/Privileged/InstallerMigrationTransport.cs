/*
 * Chooses the HTTP client factory the privileged installer uses for the Engineer or Gateway role;
 * any other role throws before a secret is read. If no device secret is stored yet it returns a
 * bootstrap factory; otherwise it returns an installed factory bound to the role's owner name and
 * the stored secret.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Transport.Configuration;
using PelroTro.Privileged;
using PelroTro.Windows.Identity;
using PelroTro.Windows.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Privileged;

#pragma warning disable CA1031
internal static class InstallerMigrationTransport
{
    internal static IServerHttpClientFactory Create(PrivilegedRole role, ServerConnectionOptions server,
        IServerEndpointSelector selector, ILoggerFactory logging, Func<string?>? readExisting = null,
        Func<string, string, IServerHttpClientFactory>? installedFactory = null)
    {
        string owner;
        switch (role)
        {
            case PrivilegedRole.Engineer:
                owner = "engineer"; break;
            case PrivilegedRole.Gateway:
                owner = "gateway"; break;
            default: throw new ArgumentOutOfRangeException(nameof(role));
        }

        // readExisting and installedFactory replace the secret read and the installed-factory
        // construction; when readExisting is null, ReadExisting below supplies the secret.
        var key = (readExisting ?? (() => ReadExisting(role))).Invoke();
        if (key is null)
            return new BootstrapInstallerHttpClientFactory(selector, Options.Create(server), logging);
        if (installedFactory is not null)
            return installedFactory(owner, key);
        return new InstalledInstallerHttpClientFactory(selector, Options.Create(server), logging, owner, key);
    }
    private static string? ReadExisting(PrivilegedRole role)
    {
        // Engineer reads its identity through EngineerDeviceIdentityProvider wrapping the Windows
        // provider, while Gateway uses the Windows provider directly. The resulting DeviceId is
        // passed to the secret store under roaming AppData\PelroTro\credentials\desktop-device.
        IDeviceIdentityProvider identity = new WindowsDeviceIdentityProvider();
        if (role == PrivilegedRole.Engineer) identity = new EngineerDeviceIdentityProvider(identity);
        return new WindowsDesktopDeviceSecretStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro", "credentials", "desktop-device"), identity.GetIdentity().DeviceId).ReadExistingSecret();
    }
}
#pragma warning restore CA1031
