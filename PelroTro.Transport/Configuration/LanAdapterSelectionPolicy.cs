using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Determines whether a Client snapshot still has an unusable or missing installation-bound choice.
/// A fresh machine with several active NICs deliberately blocks: silently inheriting the gateway's
/// old interface is unsafe, while explicit refresh → observe → apply remains available.
/// </summary>
public static class LanAdapterSelectionPolicy
{
    public static LanAdapterSelectionRequirement Evaluate(ClientLanSnapshotDto snapshot)
    {
        // An explicit selection takes precedence, even when other adapters are up.
        if (!string.IsNullOrWhiteSpace(snapshot.SelectedInterfaceId))
        {
            var selected = snapshot.Adapters.FirstOrDefault(adapter =>
                string.Equals(adapter.Id, snapshot.SelectedInterfaceId, StringComparison.OrdinalIgnoreCase));

            if (selected is null)
                return new(true, "Ранее выбранный LAN-адаптер больше не найден. Выберите доступный адаптер Client.");

            // Status is compared to "Up" case-insensitively. Any other status, including an
            // unknown one, counts as disconnected.
            if (!selected.Status.Equals("Up", StringComparison.OrdinalIgnoreCase))
                return new(true, $"Выбранный LAN-адаптер «{selected.Name}» отключён. Подключите его или выберите другой.");

            return new(false, $"LAN-адаптер «{selected.Name}» настроен.");
        }

        // Without a selection, the result is always Required, even with exactly one active
        // adapter. That adapter is only suggested, never chosen automatically.
        var up = snapshot.Adapters.Where(adapter => adapter.Status.Equals("Up", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (up.Length == 0)
            return new(true, "LAN-адаптер Client не настроен, активные сетевые адаптеры не обнаружены.");
        if (up.Length == 1)
            return new(true, $"LAN-адаптер Client не настроен. Выберите «{up[0].Name}» для доступа к сети объекта.");

        return new(true, $"LAN-адаптер Client не настроен. Доступно активных адаптеров: {up.Length}; выберите подключённый к сети объекта.");
    }
}
