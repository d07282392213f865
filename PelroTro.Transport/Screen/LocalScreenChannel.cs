/*
 * Sets up a named-pipe channel between processes of one Windows user, keyed by a 32-hex-digit
 * session code. NewCode makes a code, Listen opens the server end, and ConnectAsync opens the
 * client end. Both ends derive the pipe name from that code through PipeName, so the code is the
 * only thing they share. LocalScreenStartup reads the code from a --screen-code= argument next to
 * --local-screen.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PelroTro.Transport.Screen;

/// <summary>현재 사용자의 로컬 프로세스 사이에서만 쓰는 PelroTro 전용 캡처 채널이다.</summary>
public sealed class LocalScreenChannel : IScreenChannelConnector
{
    /// <summary>
    /// The code is stored as given and is first validated when ConnectAsync calls PipeName.
    /// </summary>
    private readonly string _code;
    public LocalScreenChannel(string code) => _code = code;
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, the only form PipeName accepts.
    /// </summary>
    public static string NewCode() => Guid.NewGuid().ToString("N");
    public static string PipeName(string code)
    {
        // TryParseExact with "N" rejects hyphenated, braced or wrong-length codes, so a
        // 36-character hyphenated GUID throws here.
        if (!Guid.TryParseExact(code, "N", out Guid id)) throw new ArgumentException("Укажите 32-значный код локальной сессии.");
        // Re-formatting the parsed Guid yields lowercase hex, so upper- and lower-case spellings
        // of one code name the same pipe.
        return "PelroTro.Screen.Local." + id.ToString("N");
    }
    public static NamedPipeServerStream Listen(string code)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Локальный просмотр доступен в Windows.");
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        SecurityIdentifier user = identity.User ?? throw new UnauthorizedAccessException("Не определён пользователь Windows.");
        // Protection on with inherited rules discarded leaves only the two rules added below in
        // the access list.
        PipeSecurity security = new(); security.SetOwner(user); security.SetAccessRuleProtection(true, false);
        // The deny entry for the network logon SID shuts out remote clients even when they log on
        // as the same user.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        // One instance plus FirstPipeInstance makes creation fail if a pipe with this name already
        // exists, so a second Listen on the same code cannot share it.
        return NamedPipeServerStreamAcl.Create(PipeName(code), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 65536, 65536, security);
    }
    public async Task<Stream> ConnectAsync(CancellationToken cancellationToken)
    {
        // CurrentUserOnly makes the client require that the server pipe belongs to the current
        // user.
        NamedPipeClientStream pipe = new(".", PipeName(_code), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Waits up to 5000 ms; on timeout, cancellation or any other failure the pipe is disposed
        // and the exception rethrown, so the caller owns a stream only on success.
        try { await pipe.ConnectAsync(5000, cancellationToken).ConfigureAwait(false); return pipe; } catch { pipe.Dispose(); throw; }
    }
}

public static class LocalScreenStartup
{
    /// <summary>
    /// Matching is by prefix and ignores case, so any argument beginning with either flag counts as
    /// a request; ParseCode then applies the exact rules.
    /// </summary>
    public static bool IsRequested(IEnumerable<string> arguments) => arguments.Any(a => a.StartsWith("--local-screen", StringComparison.OrdinalIgnoreCase) || a.StartsWith("--screen-code", StringComparison.OrdinalIgnoreCase));
    public static string? ParseCode(string[] arguments)
    {
        // Requires --local-screen exactly once and allows only --screen-code= arguments besides
        // it, compared case-sensitively; for example ["--local-screen", "--verbose"] throws.
        if (arguments.Count(a => a == "--local-screen") != 1 || arguments.Any(a => a != "--local-screen" && !a.StartsWith("--screen-code=", StringComparison.Ordinal))) throw new ArgumentException("Локальный запуск: --local-screen [--screen-code=<32-значный код>].");
        string[] codes = arguments.Where(a => a.StartsWith("--screen-code=", StringComparison.Ordinal)).ToArray();
        if (codes.Length > 1) throw new ArgumentException("Код сессии указан несколько раз.");
        // With no code it returns null; otherwise PipeName is called only for its check, so
        // "--screen-code=abc" throws ArgumentException, and a valid code is returned unchanged.
        if (codes.Length == 0) return null; string result = codes[0]["--screen-code=".Length..]; LocalScreenChannel.PipeName(result); return result;
    }
}
