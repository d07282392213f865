/*
 * Starts mstsc.exe against a local RDP endpoint and waits for it to exit, optionally placing the
 * engineer's saved credentials in the Windows credential store for that time. RunAsync stores a
 * session-scoped domain-password credential under "TERMSRV/" plus the endpoint address, launches
 * the client and waits, then deletes the credential in a finally block. Cancellation kills the
 * client and rethrows. SaveCredential refuses to act when a credential already exists under the
 * same target, so a credential the user stored is not overwritten or removed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using PelroTro.Transport.Rdp;

namespace PelroTro.Windows.Rdp;

/// <summary>
/// Opens the Windows Remote Desktop client (mstsc.exe) on the engineer's local RDP listener and
/// returns when the window is closed; cancelling closes it. Saved credentials are handed to mstsc
/// as a logon-session credential for the listener's own loopback address, removed when it closes.
/// </summary>
public sealed class WindowsRdpViewerLauncher : IRdpViewerLauncher
{
    /// <summary>
    /// Credential type and persistence values passed to CredRead, CredWrite and CredDelete. Session
    /// persistence means the credential is dropped at logoff even if the delete below never runs.
    /// </summary>
    private const int CredentialTypeDomainPassword = 2;
    private const int CredentialPersistSession = 1;

    /// <summary>
    /// Loopback endpoint on the given port with no credentials, so the credential store is not
    /// touched.
    /// </summary>
    public Task RunAsync(int localPort, bool fullScreen, CancellationToken cancellationToken) =>
        RunAsync(new IPEndPoint(IPAddress.Loopback, localPort), fullScreen, null, cancellationToken);

    public async Task RunAsync(IPEndPoint endpoint, bool fullScreen, RdpCredentials? credentials, CancellationToken cancellationToken)
    {
        var target = "TERMSRV/" + endpoint.Address;
        if (credentials is not null)
        {
            // Called before the try so that a refused or failed write never reaches the finally,
            // which would delete a credential this call did not create.
            SaveCredential(target, credentials);
        }

        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"))
            {
                UseShellExecute = false
            };
            start.ArgumentList.Add("/v:" + endpoint.Address + ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture));
            if (fullScreen)
            {
                start.ArgumentList.Add("/f");
            }

            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("Не удалось запустить клиент удалённого рабочего стола.");
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kill throws InvalidOperationException when the process has already exited. That
                // exception is ignored so the cancellation still propagates.
                try { process.Kill(); }
                catch (InvalidOperationException) { }
                throw;
            }
        }
        finally
        {
            if (credentials is not null)
            {
                // Runs after the client exits, after cancellation, or when it fails to start. The
                // return value is not checked.
                CredDelete(target, CredentialTypeDomainPassword, 0);
            }
        }
    }

    private static void SaveCredential(string target, RdpCredentials credentials)
    {
        // Any existing credential of this type and target aborts the launch. The buffer CredRead
        // allocated is released before throwing.
        if (CredRead(target, CredentialTypeDomainPassword, 0, out var existing))
        {
            CredFree(existing);
            throw new RdpCredentialTargetInUseException();
        }

        var password = Marshal.SecureStringToGlobalAllocUnicode(credentials.Password);
        try
        {
            var credential = new Credential
            {
                Type = CredentialTypeDomainPassword,
                TargetName = target,
                CredentialBlobSize = credentials.Password.Length * 2,
                CredentialBlob = password,
                Persist = CredentialPersistSession,
                UserName = credentials.UserName
            };
            if (!CredWrite(ref credential, 0))
            {
                throw new InvalidOperationException(
                    "Не удалось передать учётные данные клиенту удалённого рабочего стола.",
                    new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
            }
        }
        finally
        {
            // Zeroes and frees the unmanaged copy of the password whether or not CredWrite
            // succeeded.
            Marshal.ZeroFreeGlobalAllocUnicode(password);
        }
    }

    /// <summary>
    /// Field order and types follow the native CREDENTIALW layout that CredWrite reads. Reordering
    /// the fields breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
