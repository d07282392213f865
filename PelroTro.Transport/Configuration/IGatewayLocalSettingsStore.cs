/*
 * Contract for loading and saving local gateway settings, with a default read-modify-write Update.
 */
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

public interface IGatewayLocalSettingsStore
{
    string SettingsPath { get; }

    GatewayLocalSettings Load();

    void Save(GatewayLocalSettings settings);

    /// <summary>
    /// The default saves and returns exactly what the delegate returned; a null result throws
    /// before anything is saved.
    /// </summary>
    GatewayLocalSettings Update(Func<GatewayLocalSettings, GatewayLocalSettings> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        var next = update(Load()) ?? throw new InvalidOperationException("Gateway settings update returned null.");
        Save(next);
        return next;
    }
}
