/*
 * Declares four sealed exception types that derive from IOException and carry only a message, so
 * any handler that catches IOException also catches them. None of them adds fields or takes an
 * inner exception.
 */
using System.IO;

namespace PelroTro.Transport.Sftp;

public sealed class SftpSourceChangedException : IOException
{
    public SftpSourceChangedException(string message) : base(message) { }
}

public sealed class SftpPartialIntegrityException : IOException
{
    public SftpPartialIntegrityException(string message) : base(message) { }
}

public sealed class SftpDestinationConflictException : IOException
{
    public SftpDestinationConflictException(string message) : base(message) { }
}

public sealed class SftpResumeCapabilityException : IOException
{
    public SftpResumeCapabilityException(string message) : base(message) { }
}
