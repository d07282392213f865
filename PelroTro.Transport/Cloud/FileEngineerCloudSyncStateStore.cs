/*
 * Keeps synchronization state in one JSON file that uses web naming defaults and rejects unknown
 * properties. Load returns an empty state when the file is missing. Otherwise it rejects files
 * over 8 MiB, reparse points, more than 16 baselines or kept profiles, non-GUID account ids and
 * profiles that fail Validate. Save checks the same limits, then writes a uniquely named temporary
 * file and moves it over the target, so the file is replaced in one move rather than rewritten in
 * place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTro.Transport.Cloud;

public sealed class FileEngineerCloudSyncStateStore : IEngineerCloudSyncStateStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly string _path;
    public FileEngineerCloudSyncStateStore(string path) => _path = path;

    public EngineerCloudSyncState Load()
    {
        // A missing file is treated as a first run: no last account and no baselines.
        if (!File.Exists(_path)) return new(null, new Dictionary<string, EngineerCloudProfile>());
        if (new FileInfo(_path).Length > 8 * 1024 * 1024 || File.GetAttributes(_path).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Состояние синхронизации повреждено; автоматическая замена остановлена.");
        var state = JsonSerializer.Deserialize<EngineerCloudSyncState>(File.ReadAllText(_path), Options)
            ?? throw new InvalidDataException("Состояние синхронизации не прочитано.");
        // PendingProfiles and LastAccountId may be absent, but Baselines must be present.
        if (state.Baselines is null || state.Baselines.Count > 16 || state.PendingProfiles?.Count > 16
            || state.LastAccountId is not null && !Guid.TryParse(state.LastAccountId, out _))
            throw new InvalidDataException("Недопустимое состояние синхронизации.");
        foreach (var item in state.Baselines.Concat(state.PendingProfiles ?? new Dictionary<string, EngineerCloudProfile>()))
        {
            if (!Guid.TryParse(item.Key, out _)) throw new InvalidDataException("Недопустимый идентификатор аккаунта.");
            item.Value.Validate();
        }
        if (state.Transition is { } transition)
        {
            // FromAccountId may be null, for example when no earlier account existed, but
            // ToAccountId must be a GUID.
            if (!Guid.TryParse(transition.ToAccountId, out _) || transition.FromAccountId is not null && !Guid.TryParse(transition.FromAccountId, out _))
                throw new InvalidDataException("Недопустимый переход между аккаунтами.");
            transition.Before.Validate(); transition.Target.Validate();
        }
        return state;
    }

    public void Save(EngineerCloudSyncState state)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Options);
        if (bytes.Length > 8 * 1024 * 1024 || state.Baselines.Count > 16 || state.PendingProfiles?.Count > 16)
            throw new InvalidDataException("Достигнут размер локального состояния синхронизации.");
        // GetFullPath gives a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, _path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
