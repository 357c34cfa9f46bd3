using System;
using System.Text.Json;

namespace BriveVo.Classes.IPC
{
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

    /// <summary>
    /// Pacote serializado em JSON que trafega pelo Named Pipe entre Service e GUI.
    /// Suporta protocolo de requisição (/request) e eventos (/event).
    /// </summary>
    public class IpcPacket
    {
        public IpcMessageType Type { get; set; }
        /// <summary>
        /// Every packet gets a new random id, so a request can be told apart from other packets.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Payload is double-encoded: the DTO's JSON is stored as a string inside the packet's
        /// JSON.
        /// </summary>
        public string Payload { get; set; } // JSON serializado do DTO correspondente

        public static IpcPacket Create<T>(IpcMessageType type, T data)
        {
            return new IpcPacket
            {
                Type = type,
                Payload = JsonSerializer.Serialize(data, HelperClass.case_insensitive)
            };
        }

        public T GetData<T>()
        {
            // An empty payload gives default(T), which is null for the DTO classes and for string.
            if (string.IsNullOrEmpty(Payload)) return default;
            return JsonSerializer.Deserialize<T>(Payload, HelperClass.case_insensitive);
        }
    }

    public class StatusDto
    {
        public string StatusKey { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string Environment { get; set; } = "";
        public string MachineUUID { get; set; } = "";
        public bool IsServiceRunning { get; set; } = true;
        public string Version { get; set; } = "";
        public string ConnectionMode { get; set; } = "";
        public string LastHandshake { get; set; } = "";
    }

    public class LogEntryDto
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Metodo { get; set; } = "";
        public string Mensagem { get; set; } = "";
        public string Nivel { get; set; } = "INFO"; // INFO, SUCESSO, AVISO, ERRO

        /// <summary>
        /// The level sits in its own bracket so the legacy parser in LogEntry reads it back as an
        /// explicit level.
        /// </summary>
        public string FormatLog() => $"[{Timestamp:dd/MM/yyyy HH:mm:ss}] [{Nivel}] [{Metodo}] {Mensagem}\n";
    }

    public class ProgressDto
    {
        public int RotinaId { get; set; }
        public string RotinaNome { get; set; } = "";
        public double Percentual { get; set; }
        public long BytesProcessados { get; set; }
        public long BytesTotal { get; set; }
        public double VelocidadeMBs { get; set; }
        public string ETA { get; set; } = "";
    }

    public class ToastNotificationDto
    {
        public string Titulo { get; set; } = "";
        public string Mensagem { get; set; } = "";
        public string Tipo { get; set; } = "Info"; // Info, Success, Warning, Error
    }

    public class TriggerBackupDto
    {
        public int RotinaId { get; set; }
    }

    public class SetEnvironmentDto
    {
        public AppEnvironment Environment { get; set; }
    }
}
