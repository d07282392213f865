/*
 * Windows-only entry point for the privileged backend, which picks one of three paths from its
 * single argument. "--bootstrap" copies a role's payload into the protected Privileged directory
 * and runs the copy with "--provision". Other arguments go to ServiceProvisioning. "--service"
 * verifies the LocalSystem identity and the payload, builds the network, power and update
 * backends, and hands RunBroker to the native service host. Broker requests are routed by
 * operation name in ExecuteAsync; operations that create resources or change the installation pass
 * through BrokerAdmission, which serializes them against installer maintenance reservations. A
 * watcher loop shares the peers dictionary with the server callback and releases the resources of
 * peers that are no longer alive.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using PelroTro.Privileged;
using PelroTro.Privileged.Installation;
using PelroTro.Privileged.Updates;
using PelroTro.PrivilegedService;
using PelroTro.PrivilegedService.Diagnostics;
using PelroTro.PrivilegedService.Networking;
using PelroTro.PrivilegedService.Power;
using PelroTro.PrivilegedService.Security;
using PelroTro.PrivilegedService.Updates;
using Microsoft.Extensions.Logging;

internal static class Program
{
    /// <summary>
    /// Returns 1 on a non-Windows host or on any exception; otherwise it returns the exit code of
    /// bootstrap, provisioning or the service run.
    /// </summary>
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return 1;
        try
        {
            // Exactly one argument is accepted; none or several throw here and end in exit code 1
            // through the outer catch.
            if (args.Length != 1) throw new ArgumentException("A fixed PelroTro service operation is required.");
            if (args[0] == "--bootstrap") return BootstrapProvisioning.Execute();
            // Any single argument other than --bootstrap and --service is passed unchanged to
            // ServiceProvisioning, which validates it.
            if (args[0] != "--service") return ServiceProvisioning.Execute(args[0]);
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // S-1-5-18 is the well-known LocalSystem SID, so the service path is refused under any
            // other account before any state is touched.
            if (identity.User?.Value != "S-1-5-18")
                throw new UnauthorizedAccessException(
                    "The backend must be started by Windows Service Control Manager as LocalSystem.");
            var executable = Environment.ProcessPath ?? throw new InvalidOperationException();
            ProtectedInstallation.RequireProtectedExecutable(executable);
            // The expected payload id is the name of the executable's own directory, so the binary
            // must sit in a folder named after its payload identity.
            BootstrapProvisioning.RequirePayloadIdentity(Path.GetDirectoryName(executable)!,
                Path.GetFileName(Path.GetDirectoryName(executable))!, true);
            // The state directory must exist before the log provider and the backends are built
            // over it.
            ProtectedInstallation.EnsurePrivateDirectory(ProtectedInstallation.State);
            using ILoggerFactory factory = LoggerFactory.Create(builder =>
                builder.AddProvider(new ProtectedServiceLog(ProtectedInstallation.State)));
            var network = new PrivilegedNetworkBackend(AppContext.BaseDirectory, ProtectedInstallation.State, factory);
            var power = new PrivilegedPowerBackend(ProtectedInstallation.State, factory);
            var updates = new PrivilegedUpdateCoordinator(new SignedPrivilegedUpdateStore(),
                owner => !network.HasOwnerResources(owner), factory);
            // Reports busy while any network session, power request or pending update exists;
            // TryReserveMaintenance refuses a reservation while this is true.
            var admission = new BrokerAdmission(() => network.HasActiveSessions ||
                                                      power.HasActiveRequests || updates.HasPendingUpdates);
            // Used only as a lock, so log rotation and appends from different threads do not
            // interleave.
            var errors = new object();
            // Maps each client owner to its latest connected peer; the server callback adds or
            // replaces entries and Watch removes them after release.
            var peers = new System.Collections.Concurrent.ConcurrentDictionary<NetworkClientIdentity, BrokerPeer>();
            using HttpClient reportHttp = InstallationReports.CreateHttpClient();
            var reports = new InstallationReports(InstallationReports.QueueDirectory,
                InstallationReports.EnabledForPublicProfile, reportHttp);

            // Writes one line per exception: the UTC timestamp in round-trip "O" format, the type
            // name and the message, with no stack trace. A log over 5 MiB (5,242,880 bytes) is
            // first moved to service.log.previous, replacing any older copy, so at most two files
            // remain.
            void LogFailure(Exception error)
            {
                lock (errors)
                {
                    var path = Path.Combine(ProtectedInstallation.State, "service.log");
                    if (File.Exists(path) && new FileInfo(path).Length > 5 * 1024 * 1024)
                        File.Move(path, path + ".previous", true);
                    File.AppendAllText(path,
                        DateTime.UtcNow.ToString("O") + " " + error.GetType().Name + ": " +
                        error.Message + Environment.NewLine);
                }
            }

            // Routes on the operation string. The "network." and "power." prefixes go to their
            // backends with the peer's owner, and only network.start, network.lan.apply and
            // power.enable wait for admission. Any other name that matches no case throws
            // ArgumentException.
            async Task<JsonElement> ExecuteAsync(BrokerPeer peer, NamedPipeServerStream pipe, BrokerRequest request,
                CancellationToken token)
            {
                var op = request.Operation;
                if (op.StartsWith("network.", StringComparison.Ordinal))
                    return op is "network.start" or "network.lan.apply"
                        ? await admission.AdmitAsync(() => network.ExecuteAsync(op, peer.Owner, request.Payload,
                            token), token)
                        : await network.ExecuteAsync(op, peer.Owner, request.Payload, token);
                if (op.StartsWith("power.", StringComparison.Ordinal))
                {
                    return op == "power.enable"
                        ? await admission.AdmitAsync(() => power.ExecuteAsync(op, peer.Owner, request.Payload, token),
                            token)
                        : await power.ExecuteAsync(op, peer.Owner, request.Payload, token);
                }

                switch (op)
                {
                    // Maintenance peers are refused here. The main-window signal sends no report,
                    // while a startup failure must deserialize to a non-null report.
                    case "diagnostics.main-window-opened" or "diagnostics.startup-failure":
                        if (peer.Maintenance) throw new UnauthorizedAccessException("An installed role is required.");
                        var openedSignal = op == "diagnostics.main-window-opened";
                        var report = openedSignal
                            ? null
                            : JsonSerializer.Deserialize<StartupFailureReport>(request.Payload,
                                BrokerContract.Json) ?? throw new InvalidDataException();
                        // The version comes from the file version of the role's installed
                        // executable, not from the request payload; an unparsable version fails
                        // the call.
                        var productVersion = FileVersionInfo
                            .GetVersionInfo(ProtectedInstallation.RoleExecutable(peer.Owner.Role)).FileVersion;
                        if (!Version.TryParse(productVersion, out var signaledVersion))
                            throw new InvalidDataException("Installed product version is unavailable.");
                        // Ensured on every call, so a queue directory deleted while the service
                        // runs is recreated before queueing.
                        ProtectedInstallation.EnsurePrivateDirectory(InstallationReports.QueueDirectory);
                        return BrokerContract.Element(reports.Queue(peer.Owner.Role, signaledVersion, null, report,
                            openedSignal));
                    case "update.stage":
                        // The whole staging runs while holding the admission gate, so it cannot
                        // overlap a maintenance reservation or another admitted operation.
                        return await admission.AdmitAsync(async () =>
                        {
                            var value = JsonSerializer.Deserialize<PrivilegedUpdateStageRequest>(request.Payload,
                                            BrokerContract.Json) ??
                                        throw new InvalidDataException();
                            // Limits apply to the base64 text before decoding: 1,400,000
                            // characters decode to at most 1,050,000 manifest bytes, and 6000 to
                            // at most 4500 signature bytes.
                            if (value.ManifestBase64.Length > 1_400_000 || value.SignatureBase64.Length > 6000)
                                throw new InvalidDataException("Update metadata exceeds its limit.");
                            // Any role other than Engineer is staged as "gateway".
                            var role = peer.Owner.Role == PrivilegedRole.Engineer ? "engineer" : "gateway";
                            if (!Version.TryParse(FileVersionInfo
                                    .GetVersionInfo(ProtectedInstallation.RoleExecutable(peer.Owner.Role))
                                    .FileVersion, out var version))
                                throw new InvalidDataException("Installed product version could not be verified.");
                            FileStream? input = null;
                            try
                            {
                                // The package checks and the open run while impersonating the pipe
                                // client, so the caller's own Windows account must be able to read
                                // the file.
                                pipe.RunAsClient(() =>
                                {
                                    // Only drive-letter paths pass. C:\x\package.zip is accepted;
                                    // \\host\share\package.zip fails because full[1] is not ':';
                                    // relative paths fail IsPathFullyQualified.
                                    var full = Path.GetFullPath(value.PackageZipPath);
                                    if (!Path.IsPathFullyQualified(value.PackageZipPath) || full.Length < 4 ||
                                        full[1] != ':' || !char.IsAsciiLetter(full[0]))
                                        throw new UnauthorizedAccessException(
                                            "Only a local disk update package is accepted.");
                                    ProtectedInstallation.RejectReparse(value.PackageZipPath);
                                    // The file name must be package.zip, compared
                                    // case-insensitively.
                                    if (!string.Equals(Path.GetFileName(full), "package.zip",
                                            StringComparison.OrdinalIgnoreCase))
                                        throw new UnauthorizedAccessException(
                                            "A fixed package.zip update file is required.");
                                    // input is assigned inside the lambda so the outer finally can
                                    // dispose it even when the size check right after throws.
                                    input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read,
                                        64 * 1024, FileOptions.Asynchronous);
                                    // The size must be from 1 byte up to 1 GiB (1L << 30 =
                                    // 1,073,741,824 bytes) inclusive, on a seekable stream.
                                    if (!input.CanSeek || input.Length <= 0 || input.Length > (1L << 30))
                                        throw new InvalidDataException("Invalid local update file.");
                                });

                                // The store reads the stream after impersonation has ended; if the
                                // lambda returned without opening a file, the null-coalescing
                                // throw stops staging.
                                var prepared = await updates.Store.StageAsync(role, version,
                                    Convert.FromBase64String(value.ManifestBase64),
                                    Convert.FromBase64String(value.SignatureBase64),
                                    input ?? throw new UnauthorizedAccessException(), token);

                                // If the coordinator rejects the prepared result, it is handed
                                // back to the store's Discard before the error is rethrown.
                                try
                                {
                                    return BrokerContract.Element(updates.Stage(peer, prepared));
                                }
                                catch
                                {
                                    updates.Store.Discard(prepared);
                                    throw;
                                }
                            }
                            finally
                            {
                                // Runs on success and on every failure, including failures raised
                                // inside the impersonated lambda.
                                if (input != null) await input.DisposeAsync();
                            }
                        }, token);
                    case "update.apply":
                        // The payload is parsed before the gate is taken, so a malformed request
                        // fails without waiting for admission.
                        var apply = JsonSerializer.Deserialize<PrivilegedUpdateApplyRequest>(request.Payload,
                                        BrokerContract.Json) ??
                                    throw new InvalidDataException();
                        return await admission.AdmitAsync(
                            () => Task.FromResult(
                                BrokerContract.Element(updates.Apply(peer, apply.Ticket, apply.RestartHidden))), token);
                    // Discard and maintain skip admission and therefore still run while a
                    // maintenance reservation is held.
                    case "update.discard":
                        var discard = JsonSerializer.Deserialize<PrivilegedUpdateDiscardRequest>(request.Payload,
                                          BrokerContract.Json) ??
                                      throw new InvalidDataException();
                        return BrokerContract.Element(updates.Discard(peer, discard.Ticket));
                    case "update.maintain":
                        return BrokerContract.Element(updates.Maintain(peer));
                    case "update.legacy-cleanup":
                        return await admission.AdmitAsync(() =>
                        {
                            // Checked while holding the gate, so no admitted stage or apply can
                            // run between this check and the cleanup.
                            if (updates.HasPendingUpdates)
                                throw new InvalidOperationException(
                                    "Legacy cleanup waits until protected updates finish.");
                            var response =
                                PrivilegedLegacyCleanup.Execute(peer, request.Payload);
                            return Task.FromResult(
                                BrokerContract.Element(response));
                        }, token);
                    default:
                        throw new ArgumentException("Unsupported privileged operation.");
                }
            }

            // Polls every 2 seconds until cancelled. On cancellation Task.Delay throws
            // OperationCanceledException, which ends the loop and is absorbed by RunBroker. A
            // reaping failure is logged and does not skip the peer checks.
            async Task Watch(CancellationToken token)
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                    try
                    {
                        updates.ReapExitedOwners();
                    }
                    catch (Exception ex)
                    {
                        LogFailure(ex);
                    }

                    // Iterates a snapshot while the server callback may add peers concurrently. A
                    // dead peer's network and then power resources are released, and the peer is
                    // removed only when both succeed, so a failed release is retried on the next
                    // tick.
                    foreach (var entry in peers.ToArray())
                    {
                        try
                        {
                            entry.Value.RequireAlive();
                        }
                        catch
                        {
                            try
                            {
                                await network.ReleaseOwnerAsync(entry.Key);
                                await power.ReleaseOwnerAsync(entry.Key);
                                peers.TryRemove(entry.Key, out _);
                            }
                            catch (Exception ex)
                            {
                                LogFailure(ex);
                            }
                        }
                    }
                }
            }

            // Recovers network, power and update state in that order before the server accepts
            // connections. Any failure is logged and rethrown. Shutdown cancels the helpers,
            // awaits them, then disposes updates, network and power in nested finally blocks so
            // each disposal runs even if an earlier one throws.
            async Task RunBroker(CancellationToken token, Action ready)
            {
                // The linked source lets shutdown stop the helpers both when the service token
                // fires and when the server returns or fails by itself.
                using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
                Task? monitor = null;
                Task? reportWorker = null;
                try
                {
                    await network.RecoverProtectedStateAsync(lifetime.Token);
                    await power.RecoverProtectedStateAsync(lifetime.Token);
                    updates.RecoverInterruptedUpdates();
                    var server = new BrokerServer(ExecuteAsync, peer =>
                    {
                        // Assigning through the indexer replaces any earlier peer stored for the
                        // same owner.
                        peers[peer.Owner] = peer;
                    }, LogFailure);
                    monitor = Watch(lifetime.Token);
                    reportWorker = RunInstallationReportsAsync(lifetime.Token);
                    await server.RunAsync(lifetime.Token, ready);
                }
                catch (Exception ex)
                {
                    LogFailure(ex);
                    throw;
                }
                finally
                {
                    // Cancelling first is required: Watch loops until its token is cancelled, so
                    // awaiting it without cancelling would never complete.
                    lifetime.Cancel();
                    try
                    {
                        // Only cancellation caused by this shutdown is swallowed; any other
                        // exception from either helper propagates once the disposals have run.
                        if (monitor != null)
                            try
                            {
                                await monitor;
                            }
                            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                            {
                            }

                        if (reportWorker != null)
                            try
                            {
                                await reportWorker;
                            }
                            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                            {
                            }
                    }
                    finally
                    {
                        try
                        {
                            await updates.DisposeAsync();
                        }
                        finally
                        {
                            try
                            {
                                await network.DisposeAsync();
                            }
                            finally
                            {
                                await power.DisposeAsync();
                            }
                        }
                    }
                }
            }

            // Ends quietly on shutdown cancellation and logs any other failure except
            // OutOfMemoryException, so a failed report worker never brings down the broker.
            async Task RunInstallationReportsAsync(CancellationToken stop)
            {
                try
                {
                    ProtectedInstallation.EnsurePrivateDirectory(InstallationReports.QueueDirectory);
                    await reports.RunAsync(LogFailure, stop);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    LogFailure(ex);
                }
            }

            // The host receives the broker loop plus the reserve and complete pair, so installer
            // maintenance goes through the same admission gate as requests.
            var service = new NativeWindowsService(RunBroker, admission.TryReserveMaintenance,
                admission.CompleteMaintenance);
            return service.Run();
        }
        catch (Exception ex)
        {
            // Only the message is written; every failure maps to exit code 1.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

namespace PelroTro.PrivilegedService
{
    /// <summary>
    /// Holds the first-run provisioning steps and the path and payload checks that the service path
    /// in Main also reuses.
    /// </summary>
    internal static class BootstrapProvisioning
    {
        /// <summary>
        /// Requires an elevated administrator and a run from a role's .pelrotro-privileged payload
        /// folder. It copies the payload into Root\Privileged\&lt;id&gt;, verifies the copy, starts
        /// it with --provision, waits up to 120000 ms (2 minutes) and returns the child's exit
        /// code.
        /// </summary>
        internal static int Execute()
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (!new System.Security.Principal.WindowsPrincipal(identity)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Administrator consent is required for first backend provisioning.");
            var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Missing bootstrap executable.");
            string sourceDir = ValidateBootstrapLocation(executable, ProtectedInstallation.Root);
            ProtectedInstallation.RequireProtectedExecutable(executable);
            var id = Path.GetFileName(sourceDir);
            RequirePayloadIdentity(sourceDir, id, true);
            var privilegedRoot = Path.Combine(ProtectedInstallation.Root, "Privileged");
            // An existing directory has each of its entries inspected, while a missing one has its
            // parent inspected, so new directories are created only under an inspected parent.
            RequireExistingProtectedDestination(privilegedRoot);
            if (!Directory.Exists(privilegedRoot))
                ProtectedInstallation.EnsurePrivateDirectory(privilegedRoot, usersReadAndExecute: true);
            var destination = Path.Combine(privilegedRoot, id);
            RequireExistingProtectedDestination(destination);
            if (!Directory.Exists(destination))
                ProtectedInstallation.EnsurePrivateDirectory(destination, usersReadAndExecute: true);
            var files = EnumeratePayloadFiles(sourceDir);
            foreach (var source in files)
            {
                // Keeps the subdirectory layout: sourceDir\sub\a.dll maps to
                // destination\sub\a.dll.
                var target = Path.Combine(destination, Path.GetRelativePath(sourceDir, source));
                var targetParent = Path.GetDirectoryName(target)!;
                // The reparse check happens before the parent directory is created or anything is
                // written.
                ProtectedInstallation.RejectReparse(target);
                Directory.CreateDirectory(targetParent);
                // Existing files are never overwritten. A protected, byte-identical file is
                // skipped, and any difference aborts the whole bootstrap, so a rerun over the same
                // payload succeeds.
                if (File.Exists(target))
                {
                    ProtectedInstallation.RequireProtectedExecutable(target);
                    if (!HashesEqual(source, target))
                        throw new InvalidDataException(
                            "An existing protected backend payload has different bytes; repair is required.");
                }
                else
                {
                    using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // CreateNew throws if a file appeared after the existence check instead of
                    // writing into it.
                    using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    input.CopyTo(output);
                    // Flush(true) pushes the bytes to disk before the identity re-check and the
                    // child launch.
                    output.Flush(true);
                }
            }

            // The identity is recomputed over the copy, so the child starts only if the copied
            // files match the id.
            RequirePayloadIdentity(destination, id, true);
            var child = Path.Combine(destination, "PelroTro.PrivilegedService.exe");
            ProtectedInstallation.RequireProtectedExecutable(child);
            var startInfo = new System.Diagnostics.ProcessStartInfo(child) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = destination
            };
            startInfo.ArgumentList.Add("--provision");
            using var process = System.Diagnostics.Process.Start(startInfo) ??
                                throw new InvalidOperationException("Protected provisioning process did not start.");
            if (!process.WaitForExit(120000))
                throw new TimeoutException("Protected backend provisioning did not finish in time.");
            return process.ExitCode;
        }

        /// <summary>
        /// Accepts only
        /// &lt;root&gt;\Engineer\.pelrotro-privileged\&lt;id&gt;\PelroTro.PrivilegedService.exe or
        /// the same path under Client, case-insensitively, and returns the &lt;id&gt; directory. A
        /// path under the prefix with an extra subfolder splits into three parts and throws instead
        /// of trying the next role.
        /// </summary>
        internal static string ValidateBootstrapLocation(string executable, string installationRoot)
        {
            executable = Path.GetFullPath(executable);
            installationRoot = Path.GetFullPath(installationRoot);
            foreach (var role in new[] { "Engineer", "Client" })
            {
                var privilegedRoot =
                    Path.Combine(installationRoot, role, ".pelrotro-privileged") + Path.DirectorySeparatorChar;
                if (!executable.StartsWith(privilegedRoot, StringComparison.OrdinalIgnoreCase)) continue;
                var relative = executable[privilegedRoot.Length..].Split(Path.DirectorySeparatorChar);
                if (relative.Length != 2 || !IsPayloadId(relative[0]) ||
                    !string.Equals(relative[1], "PelroTro.PrivilegedService.exe", StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Invalid role bootstrap payload path.");
                return Path.GetDirectoryName(executable)!;
            }

            throw new UnauthorizedAccessException(
                "Bootstrap must run from a protected canonical Engineer or Client installation.");
        }

        internal static bool IsPayloadId(string value) =>
            ProtectedPayloadIdentity.IsPayloadId(value);

        /// <summary>
        /// When requireProtectedFiles is true, the ACL of each entry is checked before the identity
        /// itself is verified.
        /// </summary>
        internal static void RequirePayloadIdentity(string directory, string expectedId, bool requireProtectedFiles)
        {
            if (requireProtectedFiles)
                foreach (var entry in ProtectedPayloadIdentity.EnumerateEntries(directory))
                    ProtectedInstallation.RequireProtectedPath(entry);
            ProtectedPayloadIdentity.Require(directory, expectedId);
        }

        internal static string ComputePayloadIdentity(string directory) =>
            ProtectedPayloadIdentity.Compute(directory);

        /// <summary>
        /// The ACL check defaults to RequireProtectedPath, and callers may pass another check.
        /// </summary>
        internal static void RequireExistingProtectedDestination(string directory,
            Action<string>? inspectAcl = null)
        {
            ProtectedInstallation.RejectReparse(directory);
            inspectAcl ??= ProtectedInstallation.RequireProtectedPath;
            if (Directory.Exists(directory))
            {
                foreach (var entry in ProtectedPayloadIdentity.EnumerateEntries(directory))
                    inspectAcl(entry);
            }
            else
            {
                var parent = Path.GetDirectoryName(directory)
                             ?? throw new UnauthorizedAccessException("Missing protected destination parent.");
                inspectAcl(parent);
            }
        }

        private static string[] EnumeratePayloadFiles(string directory)
        {
            ProtectedInstallation.RejectReparse(directory);
            return ProtectedPayloadIdentity.EnumerateFiles(directory);
        }

        /// <summary>
        /// Lengths are compared first, so files are hashed only when their sizes match; the SHA-256
        /// digests are then compared with FixedTimeEquals.
        /// </summary>
        private static bool HashesEqual(string left, string right)
        {
            using var leftStream = new FileStream(left, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var rightStream = new FileStream(right, FileMode.Open, FileAccess.Read, FileShare.Read);
            return leftStream.Length == rightStream.Length &&
                   System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                       System.Security.Cryptography.SHA256.HashData(leftStream),
                       System.Security.Cryptography.SHA256.HashData(rightStream));
        }
    }

    /// <summary>
    /// A one-slot semaphore serializes admitted actions and maintenance reservations. A reservation
    /// lasts five minutes or until CompleteMaintenance, and while it holds, AdmitAsync throws
    /// instead of running the action.
    /// </summary>
    internal sealed class BrokerAdmission
    {
        private readonly Func<bool> _hasActiveResources;
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Starts at DateTime.MinValue, which is always in the past, so nothing is reserved until
        /// TryReserveMaintenance sets it.
        /// </summary>
        private DateTime _reservedUntil;

        public BrokerAdmission(Func<bool> hasActiveResources) => _hasActiveResources = hasActiveResources;

        /// <summary>
        /// Waits without a timeout, so it blocks until any running admitted action has released the
        /// gate.
        /// </summary>
        internal void CompleteMaintenance()
        {
            _gate.Wait();
            try
            {
                _reservedUntil = DateTime.MinValue;
            }
            finally
            {
                _gate.Release();
            }
        }

        internal bool TryReserveMaintenance()
        {
            // Wait(0) does not block: while an admitted action holds the gate, or while resources
            // are active, the reservation fails at once. A reservation taken at 12:00 UTC blocks
            // admissions until 12:05.
            if (!_gate.Wait(0)) return false;
            try
            {
                if (_hasActiveResources()) return false;
                _reservedUntil = DateTime.UtcNow.AddMinutes(5);
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        internal async Task<T> AdmitAsync<T>(Func<Task<T>> action, CancellationToken token)
        {
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Checked after the gate is acquired, so a reservation cannot start between this
                // check and the action.
                if (_reservedUntil > DateTime.UtcNow)
                    throw new InvalidOperationException(
                        "PelroTro installer maintenance is in progress. Retry after installation.");

                // The action runs while holding the gate, so admitted actions run one at a time,
                // and TryReserveMaintenance returns false for the whole run.
                return await action().ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
