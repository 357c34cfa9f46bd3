/*
 * Keeps one named-pipe connection from the GUI to the local service open in a background loop that
 * Start launches and Stop cancels, retrying every 2 seconds after a timeout, disconnect or error.
 * On each connection it asks for status, then reads one JSON IpcPacket per line and passes each to
 * HandleIncomingPacket, which raises the matching event on a thread-pool thread. Commands go the
 * other way through SendCommandAsync, which holds a semaphore so lines from concurrent callers
 * never interleave. QueryStatusOnceAsync opens its own short-lived pipe and touches none of the
 * instance state.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BriveVo.Classes.IPC
{
    public class IpcClient
    {
        private static IpcClient _instance;
        /// <summary>
        /// Created on first access; every caller shares this one connection and its events.
        /// </summary>
        public static IpcClient Instance => _instance ?? (_instance = new IpcClient());

        /// <summary>
        /// These three are replaced on every reconnect and nulled by CloseCurrentConnection, so
        /// they are usable only while IsConnected is true.
        /// </summary>
        private NamedPipeClientStream _pipeClient;
        private StreamWriter _writer;
        private StreamReader _reader;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Capacity of one: only one WriteLine plus Flush runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        public bool IsConnected => _pipeClient != null && _pipeClient.IsConnected;

        // Eventos para a GUI consumir em tempo real
        public event Action<bool> OnConnectionStatusChanged;
        public event Action<StatusDto> OnStatusReceived;
        public event Action<LogEntryDto> OnLogReceived;
        public event Action<ProgressDto> OnProgressReceived;
        public event Action<ToastNotificationDto> OnNotificationReceived;
        public event Action<string> OnAccessRevoked;

        public void Start()
        {
            // Start does nothing while a live loop's token is uncancelled; after Stop, a new
            // source and a new loop are created.
            if (_cts != null && !_cts.IsCancellationRequested) return;
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => ConnectionLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling ends the pending connect, read or delay; closing the pipe makes any read
            // still running fail as well.
            _cts?.Cancel();
            CloseCurrentConnection();
        }

        private async Task ConnectionLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Drops the previous pipe first, so the fields never refer to two pipes at
                    // once.
                    CloseCurrentConnection();
                    
                    var newPipeClient = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Waits up to 2000 ms; with no server listening this throws TimeoutException,
                    // which is caught below and leads to a retry.
                    await newPipeClient.ConnectAsync(2000, token);
                    // Set only after the connect succeeds, so IsConnected stays false during the
                    // attempt.
                    _pipeClient = newPipeClient;

                    _reader = new StreamReader(_pipeClient, Encoding.UTF8);
                    // UTF8Encoding(false) writes no byte order mark, so the first JSON line starts
                    // with its opening brace; AutoFlush sends each write at once.
                    _writer = new StreamWriter(_pipeClient, new UTF8Encoding(false)) { AutoFlush = true };

                    OnConnectionStatusChanged?.Invoke(true);

                    // Not awaited; the reply comes back as a packet through the read loop below.
                    _ = RequestStatusAsync();

                    while (!token.IsCancellationRequested && newPipeClient.IsConnected)
                    {
                        string jsonLine = await _reader.ReadLineAsync(token);
                        // A null line means the stream ended, so the loop leaves and reconnects.
                        if (jsonLine == null) break; // Servidor desconectou

                        // A malformed line throws here; the general catch drops the connection and
                        // a reconnect follows.
                        IpcPacket packet = JsonSerializer.Deserialize<IpcPacket>(jsonLine, HelperClass.case_insensitive);
                        if (packet != null)
                        {
                            HandleIncomingPacket(packet);
                        }
                    }
                }
                catch (TimeoutException)
                {
                    OnConnectionStatusChanged?.Invoke(false);
                }
                catch (OperationCanceledException)
                {
                    // Leaves the loop without raising a status event or waiting.
                    break;
                }
                catch (Exception)
                {
                    OnConnectionStatusChanged?.Invoke(false);
                }

                // Reached after a disconnect or any caught failure other than cancellation; after
                // a timeout or exception the catch has already raised false, so listeners get it
                // twice for that attempt.
                OnConnectionStatusChanged?.Invoke(false);
                // Aguarda 2s antes de tentar reconectar silenciosamente
                await Task.Delay(2000, token);
            }
        }

        /// <summary>
        /// By default the writer and the reader close the pipe stream when disposed, so the first
        /// dispose closes it. Each dispose has its own try so that one throwing does not stop the
        /// others or the nulling.
        /// </summary>
        private void CloseCurrentConnection()
        {
            try { _writer?.Dispose(); } catch { }
            try { _reader?.Dispose(); } catch { }
            try { _pipeClient?.Dispose(); } catch { }
            _writer = null;
            _reader = null;
            _pipeClient = null;
        }

        private void HandleIncomingPacket(IpcPacket packet)
        {
            // Any exception from payload deserialization or from a subscriber's handler is
            // swallowed, so the read loop keeps running. Types without a case, such as
            // ResponseSuccess, are ignored.
            try
            {
                switch (packet.Type)
                {
                    case IpcMessageType.EventStatusChanged:
                        var statusDto = packet.GetData<StatusDto>();
                        if (statusDto != null) OnStatusReceived?.Invoke(statusDto);
                        break;

                    case IpcMessageType.EventLogAppended:
                        var logDto = packet.GetData<LogEntryDto>();
                        if (logDto != null) OnLogReceived?.Invoke(logDto);
                        break;

                    case IpcMessageType.EventProgressUpdated:
                        var progDto = packet.GetData<ProgressDto>();
                        if (progDto != null) OnProgressReceived?.Invoke(progDto);
                        break;

                    case IpcMessageType.EventToastNotification:
                        var toastDto = packet.GetData<ToastNotificationDto>();
                        if (toastDto != null) OnNotificationReceived?.Invoke(toastDto);
                        break;

                    case IpcMessageType.EventAccessRevoked:
                        string reason = packet.GetData<string>();
                        // An empty payload makes GetData return null, and the fixed text is passed
                        // instead.
                        OnAccessRevoked?.Invoke(reason ?? "Acesso da máquina revogado no portal.");
                        break;
                }
            }
            catch
            {
                // Proteção contra mensagens malformadas
            }
        }

        /// <summary>
        /// Returns false instead of throwing when not connected or when the write fails. True only
        /// means the line was written and flushed, not that the service acted on it.
        /// </summary>
        public async Task<bool> SendCommandAsync(IpcMessageType type, object data = null)
        {
            if (!IsConnected || _writer == null) return false;

            try
            {
                IpcPacket packet = data != null 
                    ? IpcPacket.Create(type, data) 
                    : new IpcPacket { Type = type };

                string json = JsonSerializer.Serialize(packet);
                
                // Serialization happens before the wait, so the lock covers only the pipe write.
                await _sendLock.WaitAsync();
                try
                {
                    await _writer.WriteLineAsync(json);
                    await _writer.FlushAsync();
                }
                finally
                {
                    _sendLock.Release();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Métodos de açoes diretas simplificados
        public async Task TriggerRemapAsync() => await SendCommandAsync(IpcMessageType.TriggerRemap);
        
        public async Task TriggerBackupAsync(int rotinaId) => 
            await SendCommandAsync(IpcMessageType.TriggerBackup, new TriggerBackupDto { RotinaId = rotinaId });
            
        public async Task SetEnvironmentAsync(AppEnvironment env) => 
            await SendCommandAsync(IpcMessageType.SetEnvironment, new SetEnvironmentDto { Environment = env });

        /// <summary>
        /// Also sent by the loop after each connection.
        /// </summary>
        public async Task RequestStatusAsync() => await SendCommandAsync(IpcMessageType.GetStatus);

        /// <summary>
        /// Consulta rápida e temporária ao status sem manter conexão.
        /// </summary>
        public static async Task<StatusDto> QueryStatusOnceAsync(int timeoutMs = 3000)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    // The one token bounds the connect, the write and every read together, so the
                    // whole exchange is limited to timeoutMs (3000 ms by default).
                    await client.ConnectAsync(cts.Token);
                    using (var reader = new StreamReader(client, Encoding.UTF8))
                    using (var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true })
                    {
                        var packetReq = new IpcPacket { Type = IpcMessageType.GetStatus };
                        await writer.WriteLineAsync(JsonSerializer.Serialize(packetReq).AsMemory(), cts.Token);

                        // Takes the first status line read as the reply (the status sent on connect
                        // or the answer); log or progress events broadcast meanwhile are skipped.
                        string jsonLine;
                        while ((jsonLine = await reader.ReadLineAsync(cts.Token)) != null)
                        {
                            var packetResp = string.IsNullOrWhiteSpace(jsonLine) ? null : JsonSerializer.Deserialize<IpcPacket>(jsonLine);
                            if (packetResp?.Type is IpcMessageType.EventStatusChanged or IpcMessageType.ResponseSuccess)
                            {
                                return packetResp.GetData<StatusDto>();
                            }
                        }
                    }
                }
            }
            catch { }

            // Null means no server, timeout, end of stream before a status line, or any exception.
            return null;
        }
    }
}
