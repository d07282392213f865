/*
 * Accepts clients on the broker named pipe and serves each one on its own task. RunAsync creates a
 * pipe instance, calls ready once the first instance exists, waits for a client, then hands the
 * pipe to ServeConnectionAsync. That method identifies the client process through Identify and
 * Classify, reports the peer to onPeer, and runs ServeAsync, which passes every framed request to
 * execute along with that peer. Only the installed Engineer or Gateway executable, or a migration
 * bridge copy under the caller's own profile, gets a BrokerPeer; any other caller fails
 * identification, is logged and is disconnected.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using PelroTro.Privileged;
using PelroTro.PrivilegedService.Security;

namespace PelroTro.PrivilegedService;

/// <summary>
/// Accepts role applications on the broker pipe (<see cref="BrokerContract.PipeName"/>), identifies the client
/// process, and answers its framed requests in order.
/// </summary>
internal sealed class BrokerServer(
    Func<BrokerPeer, NamedPipeServerStream, BrokerRequest, CancellationToken, Task<JsonElement>> execute,
    Action<BrokerPeer> onPeer,
    Action<Exception> log)
{
    /// <summary>
    /// Loops until token is cancelled. Each accepted pipe belongs to its serving task, and the
    /// finally waits for all of those tasks, so no connection outlives this method. Cancellation
    /// ends the loop quietly, but any other exception from CreatePipe or WaitForConnectionAsync
    /// still propagates once the wait is done.
    /// </summary>
    public async Task RunAsync(CancellationToken token, Action ready)
    {
        var connections = new List<Task>();
        // Only the first instance is created with FirstPipeInstance, so creation fails if the pipe
        // name already exists. ready fires once, after that instance exists and before any client
        // connects.
        var first = true;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var pipe = CreatePipe(first);
                if (first)
                {
                    first = false;
                    ready();
                }

                // A pipe that never got a client has not been handed to a serving task yet, so it
                // is disposed here before the exception is rethrown.
                try
                {
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                // Finished tasks are pruned on each accept, so the list holds only live
                // connections. The task is started with CancellationToken.None so that it always
                // runs and disposes its pipe, even when token is already cancelled.
                connections.RemoveAll(task => task.IsCompleted);
                connections.Add(Task.Run(() => ServeConnectionAsync(pipe, token), CancellationToken.None));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            await Task.WhenAll(connections).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads request frames from <paramref name="stream"/> until it ends and writes one reply frame for each;
    /// an operation that throws is answered with the error instead.
    /// </summary>
    internal static async Task ServeAsync(Stream stream,
        Func<BrokerRequest, CancellationToken, Task<JsonElement>> handle, Action<Exception> log, CancellationToken token)
    {
        // A null frame ends the loop. The next frame is read only after the current reply is
        // written, so replies go out exactly one per request and in request order.
        while (await BrokerContract.ReadFrameAsync<BrokerContract.Request>(stream, token).ConfigureAwait(false)
               is { } request)
        {
            BrokerContract.Reply reply;
            try
            {
                // A blank operation name or one longer than 64 characters is refused before handle
                // runs, and is answered as a failure like any other error.
                if (string.IsNullOrWhiteSpace(request.Operation) || request.Operation.Length > 64)
                    throw new ArgumentException("Unsupported privileged operation.");
                reply = BrokerContract.Reply.Success(
                    await handle(new BrokerRequest(request.Operation, request.Payload), token).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                log(error);
                reply = BrokerContract.Reply.Failure(error);
            }

            await BrokerContract.WriteFrameAsync(stream, reply, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Owns pipe and disposes it on every exit path. Identify runs once, before any request is
    /// read, so every request on this connection executes as the same peer. IO and framing errors
    /// end the connection without a log entry, while identification and other failures are logged.
    /// </summary>
    private async Task ServeConnectionAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                var peer = Identify(pipe);
                onPeer(peer);
                await ServeAsync(pipe, (request, cancellation) => execute(peer, pipe, request, cancellation), log, token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception error) when (error is IOException or EndOfStreamException)
            {
                // The client closed the connection or broke the framing: drop it.
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                log(error);
            }
        }
    }

    /// <summary>
    /// Every accept uses a new instance with its own ACL. Network logons are denied full control,
    /// authenticated users get read and write, and LocalSystem and Administrators get full control.
    /// Instances are byte mode with 64 KiB in and out buffers, up to the system maximum number of
    /// instances.
    /// </summary>
    private static NamedPipeServerStream CreatePipe(bool first)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        foreach (var trusted in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(trusted, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(BrokerContract.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None),
            64 * 1024, 64 * 1024, security);
    }

    /// <summary>
    /// Identifies the connected process: the installed role executable, or (for installer maintenance)
    /// a migration bridge copy in the connecting user's own profile. Anything else is refused.
    /// </summary>
    private static BrokerPeer Identify(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The client pid comes from the pipe itself, not from anything the client sends. A failed
        // lookup or a pid of zero refuses the connection.
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) || pid == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "PelroTro client process is unknown.");
        // The image path and creation time are both read through this one handle. The session id
        // is looked up by pid.
        var process = NativeProcess.Open((int)pid);
        try
        {
            var image = NativeProcess.ImagePath(process);
            var created = NativeProcess.CreationUtc(process);
            var session = NativeProcess.SessionId((int)pid);
            string? sid = null;
            // RunAsClient impersonates the pipe client while the lambda runs. GetCurrent therefore
            // reads the client's token rather than the service's, and Query access is enough to
            // read its user SID.
            pipe.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                sid = identity.User?.Value;
            });
            // A caller with no user SID, or with the well-known anonymous logon SID, is refused.
            if (sid is null || sid == "S-1-5-7")
                throw new UnauthorizedAccessException("An authenticated PelroTro user is required.");

            var (role, maintenance) = Classify(image, sid);
            var owner = new NetworkClientIdentity(role, (int)pid, created, session, sid);
            return new BrokerPeer(owner, maintenance, process);
        }
        catch
        {
            // On failure the handle is closed here. On success it passes to BrokerPeer, which
            // keeps it.
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// An exact, case-insensitive match with an installed role executable is checked first, and
    /// that path must also pass RequireProtectedExecutable. Otherwise the image must sit exactly
    /// three levels below the caller's MigrationBridge folder: a role name, a folder of 32 hex
    /// digits, then that role's executable file name. For example, gateway\&lt;32
    /// hex&gt;\&lt;gateway exe&gt; yields (Gateway, true), while an extra subfolder gives four
    /// parts and is refused. The Client role is never produced.
    /// </summary>
    private static (PrivilegedRole Role, bool Maintenance) Classify(string image, string sid)
    {
        foreach (var role in new[] { PrivilegedRole.Engineer, PrivilegedRole.Gateway })
        {
            if (!string.Equals(image, ProtectedInstallation.RoleExecutable(role), StringComparison.OrdinalIgnoreCase))
                continue;
            ProtectedInstallation.RequireProtectedExecutable(image);
            return (role, false);
        }

        var profile = ProfilePath(sid);
        if (profile is not null)
        {
            // The trailing separator stops a sibling folder whose name merely starts with
            // MigrationBridge from matching the prefix.
            var bridges = Path.Combine(profile, "AppData", "Local", "Programs", "PelroTro", "MigrationBridge") +
                          Path.DirectorySeparatorChar;
            if (image.StartsWith(bridges, StringComparison.OrdinalIgnoreCase))
            {
                var parts = image[bridges.Length..].Split(Path.DirectorySeparatorChar);
                var role = parts.Length == 3 ? parts[0].ToLowerInvariant() switch
                {
                    "engineer" => PrivilegedRole.Engineer,
                    "gateway" => PrivilegedRole.Gateway,
                    _ => (PrivilegedRole?)null
                } : null;
                if (role is { } bridgeRole && parts[1].Length == 32 && parts[1].All(char.IsAsciiHexDigit) &&
                    string.Equals(parts[2], Path.GetFileName(ProtectedInstallation.RoleExecutable(bridgeRole)),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A bridge copy goes through RejectReparse rather than
                    // RequireProtectedExecutable before it is accepted.
                    ProtectedInstallation.RejectReparse(image);
                    return (bridgeRole, true);
                }
            }
        }

        throw new UnauthorizedAccessException("Only installed PelroTro applications may use the privileged service.");
    }

    /// <summary>
    /// Reads the profile folder that the machine registry records for sid and expands any
    /// environment variables in it. A missing key, a non-string value or a path that is not fully
    /// qualified gives null, and null makes Classify skip the bridge check. The result is always
    /// null off Windows.
    /// </summary>
    internal static string? ProfilePath(string sid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
        var path = key?.GetValue("ProfileImagePath") is string value ? Environment.ExpandEnvironmentVariables(value) : null;
        return path is not null && Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
}
