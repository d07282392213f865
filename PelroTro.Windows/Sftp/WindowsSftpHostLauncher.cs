/*
 * Starts the SFTP host executable as a non-elevated process of the signed-in desktop user and
 * waits for its readiness handshake. StartAsync resolves the executable path and starts the host.
 * If this process is elevated, it uses a duplicated primary token from the shell through
 * CreateProcessWithTokenW; otherwise it starts the host directly. It then writes the client key
 * line to the host's stdin, closes stdin and parses the first stdout line within a timeout. The
 * resulting SftpHostProcess keeps draining stdout to the log and kills the process tree on
 * disposal.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Sftp;

namespace PelroTro.Windows.Sftp;

/// <summary>
/// Starts the SFTP host (SftpOptions.HostExecutablePath) as the ordinary, non-elevated desktop user:
/// from an elevated app through the shell's token (CreateProcessWithTokenW), otherwise directly.
/// Host contract: arguments "--listen 127.0.0.1:0 --resume-scope &lt;scope&gt; --authorized-key-stdin";
/// the client's OpenSSH public key is written to its stdin; its first stdout line is
/// "READY &lt;port&gt; &lt;host key SHA-256&gt;". The host lives as long as its channel.
/// </summary>
public sealed class WindowsSftpHostLauncher(IOptionsMonitor<SftpOptions> options, ILogger<WindowsSftpHostLauncher> logger) : ISftpHostLauncher
{
    /// <summary>
    /// Relative identifier of the medium mandatory integrity level. Tokens whose integrity RID is
    /// at or below it count as ordinary; high integrity is 0x3000.
    /// </summary>
    private const int MediumIntegrityRid = 0x2000;
    /// <summary>
    /// Time limit for the host to print its READY line after the key has been written.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);

    public Task<SftpHostStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var executable = ResolveExecutable(options.CurrentValue.HostExecutablePath);
        if (!File.Exists(executable))
        {
            return Task.FromResult(new SftpHostStatus(false, "Не найден компонент передачи файлов: " + Path.GetFileName(executable)));
        }

        try
        {
            // Readiness means the executable exists and an ordinary-user token can be obtained.
            // The token is disposed at once and no host is started.
            using var token = SelectOrdinaryUserToken();
            return Task.FromResult(new SftpHostStatus(true, "Передача файлов готова."));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or Win32Exception)
        {
            return Task.FromResult(new SftpHostStatus(false, ex.Message));
        }
    }

    public async Task<ISftpHost> StartAsync(SftpHostLaunchContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!SftpProtocolValidation.IsPublicKey(context.ClientPublicKey))
        {
            throw new ArgumentException("Некорректный ключ клиента SFTP.", nameof(context));
        }

        var executable = ResolveExecutable(options.CurrentValue.HostExecutablePath);
        // Port 0 lets the host pick a free loopback port, which it reports back in the READY line.
        var arguments = $"--listen 127.0.0.1:0 --resume-scope {context.ResumeScope} --authorized-key-stdin";
        var started = DateTimeOffset.UtcNow;
        // Elevation, not integrity level, chooses the path. The direct path starts the host with
        // this process's own token.
        var (process, input, output) = IsElevated()
            ? StartWithOrdinaryToken(executable, arguments)
            : StartDirect(executable, arguments);
        // Wrapped before the handshake so the catch below can kill a host that never reports
        // readiness.
        var host = new SftpHostProcess(process, started, logger);
        try
        {
            await input.WriteLineAsync(context.ClientPublicKey.AsMemory(), cancellationToken).ConfigureAwait(false);
            await input.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Disposing the writer closes the stdin pipe, so after the single key line the host
            // sees end of input.
            input.Dispose();
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on the caller's token or after 20 seconds, whichever comes
            // first.
            ready.CancelAfter(ReadyTimeout);
            var line = await output.ReadLineAsync(ready.Token).ConfigureAwait(false)
                ?? throw new IOException("Компонент передачи файлов завершился до готовности.");
            var (port, hostKey) = ParseReadyLine(line);
            // Ownership of the output reader passes to the host object, which keeps reading it.
            host.Ready(port, hostKey, output);
            logger.LogInformation("SFTP host {ProcessId} listening on loopback port {Port}", process.Id, port);
            return host;
        }
        catch
        {
            // The reader is disposed here because the host object takes ownership of it only in
            // Ready.
            output.Dispose();
            await host.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Reads "READY &lt;port&gt; &lt;host key SHA-256&gt;".</summary>
    public static (int Port, string HostKeySha256) ParseReadyLine(string line)
    {
        // "READY 50123 <hash>" gives port 50123. Extra spaces and a trailing carriage return are
        // tolerated, while a null line parses as empty and is rejected.
        var parts = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None rejects signs, whitespace and separators, so "+22" and "1,024" fail.
        // So do 0 and any value above 65535.
        if (parts.Length != 3 || parts[0] != "READY" ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535 ||
            !SftpProtocolValidation.IsHostKeySha256(parts[2]))
        {
            throw new InvalidDataException("Компонент передачи файлов сообщил некорректное состояние.");
        }

        return (port, parts[2]);
    }

    /// <summary>
    /// Token of the ordinary desktop user: this process's own when it is not elevated, otherwise the
    /// shell's (same user, same session, not elevated, medium integrity).
    /// </summary>
    public static SafeAccessTokenHandle SelectOrdinaryUserToken()
    {
        using var current = WindowsIdentity.GetCurrent(TokenAccessLevels.Query | TokenAccessLevels.Duplicate | TokenAccessLevels.Impersonate);
        var own = ReadIdentity(current.AccessToken);
        // A non-elevated token at medium integrity or lower already belongs to the ordinary user,
        // so that token itself is duplicated.
        if (!own.IsElevated && own.IntegrityRid <= MediumIntegrityRid)
        {
            return Duplicate(current.AccessToken);
        }

        // The process that owns the shell window supplies the token. Without a shell window there
        // is no desktop session to take it from.
        var shell = GetShellWindow();
        if (shell == IntPtr.Zero || GetWindowThreadProcessId(shell, out var shellProcessId) == 0)
        {
            throw new UnauthorizedAccessException("Передача файлов требует входа пользователя в Windows.");
        }

        using var process = Process.GetProcessById((int)shellProcessId);
        if (!OpenProcessToken(process.SafeHandle, TokenQuery | TokenDuplicate | TokenAssignPrimary, out var shellToken))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        using (shellToken)
        {
            var identity = ReadIdentity(shellToken);
            // The shell token must match this process's user SID and session, and must itself be
            // non-elevated at medium integrity or lower; otherwise it is refused.
            if (identity.UserSid != own.UserSid || identity.SessionId != own.SessionId || identity.IsElevated || identity.IntegrityRid > MediumIntegrityRid)
            {
                throw new UnauthorizedAccessException("Не найден обычный сеанс пользователя для передачи файлов.");
            }

            // The returned handle is a new primary token owned by the caller. The using block
            // closes the opened shell token.
            return Duplicate(shellToken);
        }
    }

    public static SftpHostIdentity ReadIdentity(SafeAccessTokenHandle token)
    {
        using var identity = new WindowsIdentity(token.DangerousGetHandle());
        var session = ReadInt(token, TokenSessionId);
        var elevated = ReadInt(token, TokenElevation) != 0;
        var size = 0;
        // This first call only learns the required buffer size, so its failure return is expected
        // and ignored.
        GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out size);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, size, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The buffer begins with a pointer to the integrity label SID. The label's last
            // subauthority is the integrity RID, for example 0x2000 for medium.
            var sid = Marshal.ReadIntPtr(buffer);
            var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
            var rid = Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            // A token without a user SID yields an empty string.
            return new SftpHostIdentity(identity.User?.Value ?? "", session, elevated, rid);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static bool IsElevated()
    {
        using var current = WindowsIdentity.GetCurrent();
        // TokenElevation returns a DWORD, and any nonzero value means elevated.
        return ReadInt(current.AccessToken, TokenElevation) != 0;
    }

    private static string ResolveExecutable(string configured)
    {
        // A blank setting falls back to the default file name. Environment variables are expanded,
        // so "%LOCALAPPDATA%\x.exe" becomes an absolute path.
        var path = Environment.ExpandEnvironmentVariables(string.IsNullOrWhiteSpace(configured) ? "PelroTro.SftpHost.exe" : configured.Trim());
        // Relative paths are taken from the application's base directory, not the current
        // directory. GetFullPath normalises "." and ".." segments.
        return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path));
    }

    private static (Process Process, StreamWriter Input, StreamReader Output) StartDirect(string executable, string arguments)
    {
        var info = new ProcessStartInfo(executable, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // Only stdin and stdout are redirected. The working directory is the executable's folder,
        // as on the token path.
        var process = Process.Start(info) ?? throw new IOException("Не удалось запустить компонент передачи файлов.");
        return (process, process.StandardInput, process.StandardOutput);
    }

    private static (Process Process, StreamWriter Input, StreamReader Output) StartWithOrdinaryToken(string executable, string arguments)
    {
        using var token = SelectOrdinaryUserToken();
        // The client ends are inheritable so the child receives them as its standard handles. The
        // server ends stay in this process.
        var input = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        var output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        try
        {
            var startup = new StartupInfo
            {
                Size = Marshal.SizeOf<StartupInfo>(),
                Flags = StartfUseStdHandles,
                StdInput = input.ClientSafePipeHandle.DangerousGetHandle(),
                StdOutput = output.ClientSafePipeHandle.DangerousGetHandle(),
                StdError = output.ClientSafePipeHandle.DangerousGetHandle()
            };
            // Passed as a StringBuilder because the native call takes a writable command-line
            // buffer. The executable path is quoted so it survives spaces.
            var commandLine = new StringBuilder($"\"{executable}\" {arguments}");
            // LogonWithProfile loads the target user's profile before the host starts, and no
            // console window is created.
            if (!CreateProcessWithTokenW(token, LogonWithProfile, executable, commandLine, CreateNoWindow | CreateUnicodeEnvironment,
                    IntPtr.Zero, Path.GetDirectoryName(executable)!, ref startup, out var information))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось запустить компонент передачи файлов.");
            }

            // The thread handle is not needed and is closed at once. The process handle is closed
            // after a managed Process object has been obtained by id.
            CloseHandle(information.Thread);
            try
            {
                var process = Process.GetProcessById(information.ProcessId);
                // Dropping this process's copies of the child's pipe ends matters in both
                // directions. The output reader sees end of stream once the host exits, and the
                // host sees end of input when the writer closes.
                input.DisposeLocalCopyOfClientHandle();
                output.DisposeLocalCopyOfClientHandle();
                // UTF8Encoding(false) writes no byte-order mark, so the stdin stream starts with
                // the key itself.
                return (process, new StreamWriter(input, new UTF8Encoding(false)), new StreamReader(output, Encoding.UTF8));
            }
            finally
            {
                CloseHandle(information.Process);
            }
        }
        catch
        {
            // On failure both pipe streams, including any client handles still held, are disposed
            // before rethrowing.
            input.Dispose();
            output.Dispose();
            throw;
        }
    }

    private static SafeAccessTokenHandle Duplicate(SafeAccessTokenHandle token)
    {
        // TokenPrimary produces a primary token, the kind CreateProcessWithTokenW takes.
        // MaximumAllowed requests whatever access the source handle permits.
        if (!DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var duplicate))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return duplicate;
    }

    private static int ReadInt(SafeAccessTokenHandle token, int informationClass)
    {
        // Used only for information classes that return a single 32-bit value, such as the session
        // id and the elevation flag.
        var buffer = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            if (!GetTokenInformation(token, informationClass, buffer, sizeof(int), out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return Marshal.ReadInt32(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private sealed class SftpHostProcess(Process process, DateTimeOffset startedAt, ILogger logger) : ISftpHost
    {
        private StreamReader? _output;

        public int Port { get; private set; }
        public string HostKeySha256 { get; private set; } = "";
        /// <summary>
        /// Created at construction, so Completion tracks the host's exit from before the handshake
        /// onward.
        /// </summary>
        public Task Completion { get; } = process.WaitForExitAsync();
        public int? ProcessId => process.Id;
        public DateTimeOffset? StartedAt => startedAt;

        /// <summary>
        /// Called once, after the READY line. It records the handshake results and starts a
        /// background loop that logs every further output line at debug level.
        /// </summary>
        public void Ready(int port, string hostKey, StreamReader output)
        {
            (Port, HostKeySha256, _output) = (port, hostKey, output);
            // Keep draining the host's output so it never blocks on a full pipe.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The loop stops at end of stream. IOException or ObjectDisposedException,
                    // raised when the reader is disposed or the pipe breaks, also ends it quietly.
                    while (await output.ReadLineAsync().ConfigureAwait(false) is { } line)
                    {
                        logger.LogDebug("SFTP host: {Line}", line);
                    }
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                }
            });
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (!process.HasExited)
                {
                    // The whole process tree is killed, covering any child processes the host
                    // started.
                    process.Kill(entireProcessTree: true);
                }

                // Waits at most five seconds for exit. A timeout is logged as a warning rather
                // than thrown.
                await Completion.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or TimeoutException)
            {
                logger.LogWarning(ex, "SFTP host {ProcessId} did not stop cleanly", process.Id);
            }
            finally
            {
                // The reader and the process are disposed even when stopping the host failed.
                _output?.Dispose();
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Win32 values used below: GetTokenInformation classes, token access rights, DuplicateTokenEx
    /// arguments and CreateProcessWithTokenW flags.
    /// </summary>
    private const int TokenSessionId = 12;
    private const int TokenElevation = 20;
    private const int TokenIntegrityLevel = 25;
    private const uint TokenQuery = 0x0008;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenAssignPrimary = 0x0001;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int LogonWithProfile = 1;
    private const uint CreateNoWindow = 0x08000000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const int StartfUseStdHandles = 0x00000100;

    /// <summary>
    /// Fields mirror STARTUPINFOW in order. Size must be set to the marshalled size for the call to
    /// accept the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out SafeAccessTokenHandle duplicate);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, int logonFlags, string applicationName, StringBuilder commandLine,
        uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
