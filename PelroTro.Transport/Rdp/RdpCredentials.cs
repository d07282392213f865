/*
 * Validates and holds a Windows user name and a private read-only copy of a password for RDP
 * sign-in; disposing the object disposes that copy and makes the password getter throw.
 */
using System.Security;

namespace PelroTro.Transport.Rdp;

public sealed class RdpCredentials : IDisposable
{
    private readonly SecureString _password;
    private bool _disposed;

    public RdpCredentials(string userName, SecureString password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);
        ArgumentNullException.ThrowIfNull(password);
        // Rejects names longer than 512 characters or containing NUL, CR or LF, so "user\nname"
        // throws here.
        if (userName.Length > 512 || userName.Any(static character =>
            character is '\0' or '\r' or '\n'))
        {
            throw new ArgumentException(
                "Проверьте имя пользователя Windows.", nameof(userName));
        }

        if (password.Length is < 1 or > 1_280)
        {
            throw new ArgumentException(
                "Укажите пароль Windows длиной от 1 до 1280 символов.",
                nameof(password));
        }

        UserName = userName;
        // The caller keeps its own SecureString; this class disposes only the copy it makes and
        // makes read-only here.
        _password = password.Copy();
        _password.MakeReadOnly();
    }

    public string UserName { get; }

    public SecureString Password
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _password;
        }
    }

    /// <summary>
    /// Returns only the type name, so logging never exposes the user name or password.
    /// </summary>
    public override string ToString()
    {
        return nameof(RdpCredentials);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _password.Dispose();
    }
}

/// <summary>
/// Выбранное локальное имя RDP уже занято.
/// </summary>
public sealed class RdpCredentialTargetInUseException : IOException
{
    public RdpCredentialTargetInUseException()
        : base("Локальное имя RDP уже занято. Выбирается другое имя подключения.")
    {
    }
}
