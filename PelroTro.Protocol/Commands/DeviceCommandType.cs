namespace PelroTro.Protocol.Commands;

/// <summary>
/// Команды Engineer → Client. Client (CommandAgentWorker) исполняет типы от PrepareAgentUpdate до ScanClientLan;
/// имена, которыми их отправляет Engineer, — синонимы тех же значений.
/// </summary>
public enum DeviceCommandType
{
    PrepareAgentUpdate = 1,
    ReadSystemInfo,
    PingEquipment,
    ApplyGatewayConfiguration,
    CollectDiagnostics,
    RespondSessionActive,
    RestartApplication,
    CaptureClientLan,
    RestoreClientLan,
    ScanClientLan,

    ApplyUpdate = PrepareAgentUpdate,
    Ping = RespondSessionActive,
    DiagnosticPing = PingEquipment,
    RunNetworkTools = PingEquipment,
    UpdateConfiguration = ApplyGatewayConfiguration,
    ConfigureLan = ApplyGatewayConfiguration,
    RestartClient = RestartApplication,
    GetLanSnapshot = CaptureClientLan,
    RestoreLanAddress = RestoreClientLan,
    RestoreClientProfile = RestoreClientLan,
    ScanLanNetwork = ScanClientLan
}
