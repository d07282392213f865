namespace PelroTro.Transport.Cloud;

/// <summary>Latest sanitized identity observed by local Gateway runtime.</summary>
public interface IIncomingEngineerActivityStore : IIncomingEngineerActivitySource
{
    IncomingEngineerActivity? Current { get; }
    /// <summary>
    /// Every identity field may be null, and receivedAtUtc may be omitted.
    /// </summary>
    void Record(string? deviceId, string? displayId, string? machineName, string? engineerName, DateTimeOffset? receivedAtUtc = null);
}
