/*
 * Keeps a locally exported engineer profile in step with a cloud copy for each account, using a
 * three-way merge against a stored per-account baseline. The store holds the last account id,
 * per-account baselines, profiles parked for accounts that were left, and a transition record
 * written just before a local import. SynchronizeAsync loads that state, settles any leftover
 * transition, fetches the cloud envelope, merges, saves to the cloud with the fetched revision,
 * imports locally and then writes new baselines. Between awaits it re-checks the caller's
 * isCurrent and canApply callbacks and returns a status result instead of going on when either
 * fails.
 */
using System.Text.Json;

namespace PelroTro.Transport.Cloud;

public sealed class EngineerCloudSync
{
    private readonly IEngineerCloudSyncStateStore _store;

    public EngineerCloudSync(IEngineerCloudSyncStateStore stateStore) => _store = stateStore;

    public void AcceptExplicitResolution(string accountId, EngineerCloudProfile profile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        profile.Validate();
        var state = _store.Load();
        // Works on ordinal copies so the loaded state is not changed until the new record is
        // saved.
        var baselines = state.Baselines.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // PendingProfiles may be null in stored state, so an empty map stands in.
        var pending = (state.PendingProfiles ?? new Dictionary<string, EngineerCloudProfile>()).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The chosen profile becomes the baseline and its parked copy is dropped, so the next sync
        // merges three ways against it.
        baselines[accountId] = profile; pending.Remove(accountId);
        _store.Save(new(accountId, baselines, pending));
    }

    public async Task<EngineerCloudSyncResult> SynchronizeAsync(
        string accountId, string accountName, IEngineerCloudProfileClient cloud,
        Func<EngineerCloudProfile> export, Func<EngineerCloudProfile, Task> import,
        Func<bool> canApply, Func<bool> isCurrent, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (!canApply()) return new("deferred", "Синхронизация продолжится после завершения подключения.", 0);
        var state = _store.Load();
        var local = export(); local.Validate();
        var transition = state.Transition;
        // A transition remains only when a run saved it before importing but never reached the
        // final save. A local profile equal to Target means the import landed, so the target
        // account becomes current with Target as its baseline. A local profile equal to Before
        // means it did not land, so the old account is restored. Anything else stops with a
        // conflict.
        if (transition is not null)
        {
            if (Equivalent(local, transition.Target))
            {
                var transitionBaselines = state.Baselines.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                transitionBaselines[transition.ToAccountId] = transition.Target;
                state = state with { LastAccountId = transition.ToAccountId, Baselines = transitionBaselines, Transition = null };
            }
            else if (Equivalent(local, transition.Before))
                state = state with { LastAccountId = transition.FromAccountId, Transition = null };
            else return new("conflict", "Предыдущий импорт завершился частично. Все копии сохранены; автоматическая замена остановлена, чтобы не смешать аккаунты.", 0);
            _store.Save(state);
        }
        var envelope = await cloud.GetAsync(cancellationToken);
        // The account may have changed while the fetch was awaited.
        if (!isCurrent()) return new("changed", "Аккаунт изменился; данные не применены.", 0);
        // Exported again because the local data may have changed during the fetch.
        local = export();
        local.Validate();
        envelope.Profile?.Validate();
        state.Baselines.TryGetValue(accountId, out var baseline);
        var switchedAccount = state.LastAccountId is not null && state.LastAccountId != accountId;
        var pending = state.PendingProfiles ?? new Dictionary<string, EngineerCloudProfile>();
        var pendingByAccount = pending.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        if (switchedAccount)
        {
            // The local data still belongs to the previous account, so it is parked under that id
            // before any merge can replace it.
            pendingByAccount[state.LastAccountId!] = local;
            state = state with { PendingProfiles = pendingByAccount };
            _store.Save(state);
        }
        EngineerCloudProfile merged;
        try
        {
            // For the same account, this is a three-way merge of baseline, local and cloud. After
            // a switch with nothing parked for this account, it takes the cloud profile, or the
            // local settings renamed and with no clients when the cloud is empty. After a switch
            // with a parked copy, it merges that copy instead of the other account's data.
            merged = !switchedAccount ? EngineerCloudSync.Merge(baseline, local, envelope.Profile)
                : !pendingByAccount.TryGetValue(accountId, out var preserved)
                    ? envelope.Profile ?? local with { EngineerName = accountName, Clients = [] }
                    : EngineerCloudSync.Merge(baseline, preserved, envelope.Profile);
        }
        catch (EngineerCloudMergeConflictException ex)
        {
            return new("conflict", ex.Message, 0);
        }
        if (!isCurrent() || !canApply()) return new("deferred", "Данные сохранены локально. Синхронизация продолжится после подключения.", 0);
        if (!Equivalent(merged, envelope.Profile))
        {
            // The revision read by GetAsync is sent back, so a change saved elsewhere after the
            // fetch surfaces as a revision conflict.
            try { envelope = await cloud.SaveAsync(merged, envelope.Revision, cancellationToken); }
            catch (EngineerCloudRevisionConflictException) { return new("conflict", "Объекты изменены на другом компьютере. Следующая синхронизация сравнит обе версии.", 0); }
            // With a first-time save recorded, a run that stops early leaves a baseline behind, so
            // the next run does a three-way merge instead of the first-time union.
            if (baseline is null && !switchedAccount)
            {
                var learned = state.Baselines.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                learned[accountId] = local;
                state = state with { LastAccountId = accountId, Baselines = learned };
                _store.Save(state);
            }
        }
        if (!isCurrent() || !canApply()) return new("deferred", "Синхронизация отложена: текущие подключения и данные не изменены.", 0);
        // Stops before importing if the user edited local data while the sync was running.
        if (!Equivalent(local, export())) return new("conflict", "Объекты изменены на этом компьютере во время синхронизации. Локальная и облачная версии сохранены; выберите нужную копию.", 0);
        if (!Equivalent(local, merged))
        {
            // Written before the import so an interrupted import is recognized at the start of the
            // next run.
            state = state with { Transition = new(state.LastAccountId, accountId, local, merged) };
            _store.Save(state);
            await import(merged);
            // The import is confirmed only by exporting again and comparing.
            if (!Equivalent(export(), merged)) return new("conflict", "Применение облачной копии не подтверждено. Все копии сохранены; автоматическая замена остановлена.", 0);
        }
        if (!isCurrent()) return new("changed", "Аккаунт изменился; состояние синхронизации не заменено.", 0);
        var finalized = state.Baselines.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        finalized[accountId] = merged;
        pendingByAccount.Remove(accountId);
        // The saved record makes this account the last one, with merged as its baseline and its
        // parked copy removed.
        _store.Save(new(accountId, finalized, pendingByAccount));
        return new("synchronized", $"Объекты синхронизированы: {merged.Clients.Count}. Пароли и подключения не изменены.", merged.Clients.Count);
    }

    /// <summary>
    /// With no cloud profile, local is returned as is. With no baseline, clients are united by
    /// DisplayId, cloud entries win on equal ids, and the other fields come from the cloud.
    /// Otherwise each client and field goes through Choose. For example, a client in the baseline
    /// and the cloud but missing locally, unchanged in the cloud, yields local's null and is
    /// dropped.
    /// </summary>
    public static EngineerCloudProfile Merge(EngineerCloudProfile baseline, EngineerCloudProfile local, EngineerCloudProfile? remote)
    {
        local.Validate(); remote?.Validate(); baseline?.Validate();
        if (remote is null) return local;
        if (baseline is null)
        {
            // Первый вход/новое устройство: подключить эти объекты к выбранному аккаунту.
            var learned = local.Clients.ToDictionary(c => c.DisplayId, StringComparer.Ordinal);
            foreach (var client in remote.Clients) learned[client.DisplayId] = client;
            return remote with { Clients = learned.Values.OrderBy(c => c.DisplayId, StringComparer.Ordinal).ToArray() };
        }
        var b = baseline.Clients.ToDictionary(c => c.DisplayId, StringComparer.Ordinal);
        var l = local.Clients.ToDictionary(c => c.DisplayId, StringComparer.Ordinal);
        var r = remote.Clients.ToDictionary(c => c.DisplayId, StringComparer.Ordinal);
        var clients = new List<EngineerCloudClient>();
        foreach (var id in b.Keys.Concat(l.Keys).Concat(r.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            b.TryGetValue(id, out var before); l.TryGetValue(id, out var localValue); r.TryGetValue(id, out var remoteValue);
            var selected = Choose(before, localValue, remoteValue, $"Объект {id} изменён на двух компьютерах. Обе версии сохранены; автоматическая замена остановлена.");
            // A null choice means one side deleted the client.
            if (selected is not null) clients.Add(selected);
        }
        var merged = new EngineerCloudProfile(
            1,
            Choose(baseline.EngineerName, local.EngineerName, remote.EngineerName, "Имя изменено на двух компьютерах."),
            Choose(baseline.Palette, local.Palette, remote.Palette, "Оформление изменено на двух компьютерах."),
            Choose(baseline.Theme, local.Theme, remote.Theme, "Тема изменена на двух компьютерах."),
            clients);
        merged.Validate();
        return merged;
    }

    /// <summary>
    /// With before "A": local "A" and remote "B" gives "B", local "C" and remote "A" gives "C", and
    /// local "C" and remote "D" throws.
    /// </summary>
    private static T Choose<T>(T before, T local, T remote, string message)
    {
        if (Equivalent(local, before)) return remote;         // another PC changed it
        if (Equivalent(remote, before) || Equivalent(local, remote)) return local;   // we changed it, or both already match
        throw new EngineerCloudMergeConflictException(message);
    }
    /// <summary>
    /// Values are compared by their JSON form, so two nulls are equal and any difference in
    /// serialized properties counts as a change.
    /// </summary>
    public static bool Equivalent<T>(T first, T second) =>
        JsonSerializer.Serialize(first) == JsonSerializer.Serialize(second);
}
