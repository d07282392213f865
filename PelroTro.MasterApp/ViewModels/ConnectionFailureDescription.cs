namespace PelroTro.MasterApp.ViewModels;

/// <summary>What a failed connect attempt reports: error code, stage and diagnostic metadata.</summary>
public sealed record ConnectionFailureDescription(
    string? ErrorCode,
    string Stage,
    IReadOnlyDictionary<string, object?> Metadata);
