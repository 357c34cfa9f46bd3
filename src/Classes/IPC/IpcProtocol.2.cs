namespace BriveVo.Classes.IPC;

/// <summary>
/// Constantes do Protocolo IPC (Inter-Process Communication).
/// </summary>
public static class IpcConstants
{
    public const string PipeName = "BriveVo_IPC_Pipe";
}

/// <summary>
/// Tipo de mensagem do protocolo IPC.
/// </summary>
public enum IpcMessageType
{
    // --- Comandos p tray agent -> service ---
    GetStatus = 1,
    TriggerRemap = 2,
    TriggerBackup = 3,
    SetEnvironment = 4,
    GetRecentLogs = 5,

    // --- Respostas service -> tray agent ---
    ResponseSuccess = 10,
    ResponseError = 11,

    // --- Eventos service -> tray agent (Push assíncrono) ---
    EventStatusChanged = 20,
    EventLogAppended = 21,
    EventProgressUpdated = 22,
    EventToastNotification = 23,
    EventAccessRevoked = 24
}
