namespace PelroTro.Transport.Sftp;

/// <summary>Server-scoped capability used by the upload resume protocol.</summary>
public static class SftpUploadResumeProtocol
{
    /// <summary>Capability tag appended to the server identification.</summary>
    public const string Capability = "sftp-upload-resume-v1";

    /// <summary>Returns whether an endpoint advertised the capability.</summary>
    public static bool Supports(string? serverIdentification) =>
        serverIdentification?.EndsWith("-" + Capability, StringComparison.Ordinal) == true;
}
