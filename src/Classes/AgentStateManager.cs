/*
 * Holds the agent's current status as a pair of strings behind one lock and notifies listeners
 * whenever it changes. Writers either assign CurrentStatus, which ignores a value equal to the
 * current one, or call UpdateStatus, which swaps only when a caller-supplied predicate accepts the
 * current status. Both release the lock before NotifyChange raises OnStatusChanged and, in service
 * mode, broadcasts a status DTO over IPC.
 */
using System;
using BriveVo.Classes.Platform;

namespace BriveVo.Classes
{
    internal static class AgentStateManager
    {
        private static readonly object _statusLock = new object();
        /// <summary>
        /// Starts as StatusTypes.Iniciando; every read and write goes through _statusLock.
        /// </summary>
        private static Tuple<string, string> _currentStatus = StatusTypes.Iniciando;

        public static event Action<Tuple<string, string>> OnStatusChanged;

        public static Tuple<string, string> CurrentStatus
        {
            get
            {
                lock (_statusLock)
                {
                    return _currentStatus;
                }
            }
            set
            {
                Tuple<string, string> oldStatus;
                lock (_statusLock)
                {
                    // Tuple.Equals compares both items by value, so assigning an equal status
                    // raises no event.
                    if (_currentStatus.Equals(value)) return;
                    oldStatus = _currentStatus;
                    _currentStatus = value;
                }

                // Notification runs after the lock is released, so event handlers and the IPC
                // broadcast never hold up other threads reading or writing the status.
                NotifyChange(value, oldStatus);
            }
        }

        /// <summary>
        /// Altera o status da máquina de forma segura (Thread-Safe).
        /// Evita condições de corrida e sobrescrita precipitada durante transições em múltiplas camadas.
        /// </summary>
        public static bool UpdateStatus(Tuple<string, string> newStatus, Func<Tuple<string, string>, bool> canSwap, out Tuple<string, string> oldStatus)
        {
            lock (_statusLock)
            {
                oldStatus = _currentStatus;
                // The predicate sees the status while the lock is held, so the check and the swap
                // are atomic: two threads racing to change it cannot both pass against the same
                // old value.
                if (!canSwap(oldStatus))
                {
                    HelperClass.Log("StatusManager", $"Transição de status para '{newStatus.Item2}' rejeitada. Status atual: '{oldStatus.Item2}'. Motivo: status atual não aceito para esta transição.");
                    return false;
                }
                
                // The != operator on Tuple compares references, so the log line is skipped only
                // for the StatusTypes.BuscandoBackup instance itself.
                if (newStatus != StatusTypes.BuscandoBackup)
                {
                    HelperClass.Log("Começando", newStatus.Item2);
                }

                _currentStatus = newStatus;
            }

            NotifyChange(newStatus, oldStatus);
            return true;
        }

        private static void NotifyChange(Tuple<string, string> newStatus, Tuple<string, string> oldStatus)
        {
            // Failures in local handlers or in the IPC broadcast are logged and swallowed, so they
            // never undo a status change or make UpdateStatus return false.
            try
            {
                OnStatusChanged?.Invoke(newStatus);
            }
            catch (Exception ex)
            {
                HelperClass.Log("StatusManager", $"Erro ao invocar evento local OnStatusChanged: {ex.Message}");
            }

            // Propagar para o IPC se estiver rodando sob Service Mode
            if (App.IsServiceMode)
            {
                try
                {
                    var statusDto = Service.ZaltaToWindowsService.GetStatusDto();
                    IPC.IpcServer.Instance.BroadcastEvent(IPC.IpcMessageType.EventStatusChanged, statusDto);
                }
                catch (Exception ex)
                {
                    HelperClass.Log("StatusManager", $"Erro ao propagar EventStatusChanged via IPC: {ex.Message}");
                }
            }
        }
    }
}
