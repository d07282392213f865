namespace PelroTro.Transport.Rdp;

/// <summary>Настройки публикации RDP этого клиента; сохранённое пользователем разрешение имеет приоритет.</summary>
public sealed class RdpOptions
{
    public const string SectionName = "Rdp";

    /// <summary>
    /// Defaults to true when configuration does not set it.
    /// </summary>
    public bool Allowed { get; set; } = true;
}
