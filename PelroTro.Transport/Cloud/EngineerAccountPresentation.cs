namespace PelroTro.Transport.Cloud;

/// <summary>
/// Account identity returned by the server, checked with Validate before use.
/// </summary>
public sealed record EngineerAccountPresentation
    (string AccountId, string Login, string DisplayName, string Level)
{
    /// <summary>Rejects a reply that misses the account identity or carries oversized text.</summary>
    public void Validate()
    {
        // AccountId must parse as a GUID; DisplayName may be empty but not null, while Login and
        // Level need visible text.
        if (!Guid.TryParse(AccountId, out _) ||
            string.IsNullOrWhiteSpace(Login) || Login.Length > 40 ||
            DisplayName is null || DisplayName.Length > 120 ||
            string.IsNullOrWhiteSpace(Level) || Level.Length > 32)
            throw new InvalidDataException("Сервер вернул некорректные сведения аккаунта.");
    }
}
