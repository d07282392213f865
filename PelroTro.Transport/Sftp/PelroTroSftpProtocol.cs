using System.Security.Cryptography;
using System.Text;

namespace PelroTro.Transport.Sftp;

/// <summary>Channel reservation returned by the deployment gateway.</summary>
/// <param name="ChannelId">Random identifier issued by the gateway.</param>
/// <param name="SessionId">Operator or deployment session identifier.</param>
/// <param name="GatewayId">Deployment gateway identifier.</param>
/// <param name="ClientPublicKey">OpenSSH public key bound to the reservation.</param>
/// <param name="Ready">Whether the outbound gateway connection has been established.</param>
/// <param name="HostKeySha256">OpenSSH SHA-256 host fingerprint after readiness.</param>
public sealed record SftpChannel(
    string ChannelId,
    string SessionId,
    string GatewayId,
    string ClientPublicKey,
    bool Ready = false,
    string HostKeySha256 = "");

/// <summary>Request sent by the restricted agent on every poll.</summary>
public sealed record SftpPollRequest(string GatewayId, bool Ready, string Message);

/// <summary>Response returned to an earlier poll.</summary>
public sealed record SftpPollResponse(SftpChannel[] Channels);

/// <summary>Runtime values injected by deployment when a transfer host launches the command.</summary>
public sealed record SftpHostLaunchContext(string ClientPublicKey, string SessionId, string GatewayId)
{
    /// <summary>Stable scope derived from the gateway and session identifiers.</summary>
    public string ResumeScope =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GatewayId + "\n" + SessionId))).ToLowerInvariant();
}

/// <summary>Runtime control surface for a host-orchestrated SFTP gateway.</summary>
public interface ISftpHost : IAsyncDisposable
{
    /// <summary>Loopback port advertised to the restricted agent.</summary>
    int Port { get; }

    /// <summary>Ephemeral host-key fingerprint.</summary>
    string HostKeySha256 { get; }

    /// <summary>Completion of host resources.</summary>
    Task Completion { get; }

    /// <summary>Operating-system process identifier; absent by default.</summary>
    int? ProcessId => null;

    /// <summary>Launch instant; absent by default.</summary>
    DateTimeOffset? StartedAt => null;
}

/// <summary>
/// These are shape checks only. None of them throws, and null or empty input always returns false.
/// </summary>
public static class SftpProtocolValidation
{
    /// <summary>Returns whether a channel identifier contains only bounded token characters.</summary>
    public static bool IsChannelId(string? value) =>
        value is { Length: > 0 and <= 128 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Returns whether a client value is a closed OpenSSH authorized-key entry.</summary>
    public static bool IsPublicKey(string? value)
    {
        // Rejecting CR and LF keeps the value to a single authorized-key line. The 8192 cap bounds
        // the work done before splitting.
        if (value is not { Length: > 0 and <= 8192 } || value.Contains('\r') || value.Contains('\n')) return false;
        // Runs of spaces between fields are tolerated, but tabs are not treated as separators.
        var fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly two fields means no options prefix and no trailing comment are accepted. Only
        // these three key types pass.
        if (fields.Length != 2 || fields[0] is not "ssh-ed25519" and not "ssh-rsa" and not "ecdsa-sha2-nistp256")
            return false;
        try
        {
            // Invalid base64 raises FormatException, which is caught below and returned as a
            // rejection.
            var length = Convert.FromBase64String(fields[1]).Length;
            return length is >= 32 and <= 4096;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Returns whether a host fingerprint is canonical unpadded SHA-256 base64.</summary>
    public static bool IsHostKeySha256(string? value)
    {
        if (value is not { Length: 43 or 44 } || value.Any(char.IsWhiteSpace)) return false;
        // The 43-character unpadded form is padded back to 44 so it decodes; 32 bytes is the
        // SHA-256 digest length. An already padded 44-character value is also accepted.
        try { return Convert.FromBase64String(value.PadRight(44, '=')).Length == 32; }
        catch (FormatException) { return false; }
    }
}

/// <summary>Server-scoped capability used by the download resume protocol.</summary>
public static class SftpDownloadResumeProtocol
{
    /// <summary>Capability tag appended to the server identification.</summary>
    public const string Capability = "sftp-download-resume-v1";

    /// <summary>Server identification advertising the capability.</summary>
    public const string ServerIdentification = "SSH-2.0-PelroTroSftp-" + Capability;

    /// <summary>Returns whether an endpoint advertised the capability.</summary>
    public static bool Supports(string? serverIdentification) =>
        serverIdentification?.EndsWith("-" + Capability, StringComparison.Ordinal) == true;
}

/// <summary>Remote file facts used by download source authentication.</summary>
public sealed record SftpRemoteSourceIdentity(string AbsolutePath, long Size, DateTime LastWriteTimeUtc)
{
    /// <summary>Normalizes the path and converts the write time to UTC.</summary>
    public SftpRemoteSourceIdentity Normalize()
    {
        var path = SftpPaths.Normalize(AbsolutePath);
        // The root check runs on the normalized path, so any input that normalizes to "/" is
        // rejected. A zero size is allowed.
        if (path == "/" || Size < 0)
            throw new IOException("Некорректная идентичность исходного файла.");
        // ToUniversalTime treats an Unspecified-kind value as local time and leaves a Utc value
        // unchanged.
        return this with { AbsolutePath = path, LastWriteTimeUtc = LastWriteTimeUtc.ToUniversalTime() };
    }
}

/// <summary>Cost and completion of a download-resume session.</summary>
public sealed record SftpDownloadResumeOutcome(
    long LogicalVerifiedBytes,
    long AttemptProcessedBytes,
    long RetransmittedBytes,
    long ResumeOffset,
    int CheckpointCount,
    string FinalSha256);
