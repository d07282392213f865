namespace PelroTro.Transport.Cloud;

public sealed record EngineerAccountPresentation
    (string AccountId, string Login, string DisplayName, string Level);
