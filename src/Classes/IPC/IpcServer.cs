/*
 * Runs a named-pipe server for desktop clients that exchange JSON IpcPackets, one per UTF-8 line.
 * A background loop creates a fresh pipe instance for each connection and hands the connected pipe
 * to its own task. That task sends the current status once, then answers requests by calling
 * delegates the host assigns. Each client's writer is kept in a shared dictionary so
 * BroadcastEvent can push events to every client, and each write locks its writer so a response
 * and a broadcast never interleave on one pipe. The delegates are read at each use, but a client
 * that connects before OnGetStatusRequested is set gets no initial status.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BriveVo.Classes.Logging;

namespace BriveVo.Classes.IPC
{
    public class IpcServer
    {
        private static IpcServer? _instance;
        /// <summary>
        /// A single shared server, created on first access to Instance.
        /// </summary>
        public static IpcServer Instance => _instance ??= new IpcServer();

        // Event triggers / callbacks
        public Func<StatusDto>? OnGetStatusRequested { get; set; }
        public Func<Task>? OnRemapRequested { get; set; }
        /// <summary>
        /// Receives the RotinaId from a TriggerBackup request; like OnRemapRequested, it runs on a
        /// thread-pool task whose outcome the client never sees.
        /// </summary>
        public Func<int, Task>? OnBackupRequested { get; set; }
        public Action<AppEnvironment>? OnSetEnvironmentRequested { get; set; }
        public Func<string[]>? OnGetRecentLogsRequested { get; set; }

        /// <summary>
        /// Non-null and not cancelled while the server runs; Stop cancels it, and a later Start
        /// replaces it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Raised atomically for each accepted connection and used as the dictionary key, so ids
        /// are not reused.
        /// </summary>
        private int _clientCounter = 0;
        /// <summary>
        /// Writers of currently connected clients: added when a client handler starts, removed when
        /// it ends, read by BroadcastEvent.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, System.IO.StreamWriter> _connectedClients = new();

        public void Start()
        {
            // A second Start while running does nothing; after Stop it launches a new listen loop.
            if (_cts != null && !_cts.IsCancellationRequested) return;
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling ends the listen loop and the client read loops. Disposing each writer
            // also closes the pipe beneath it, which interrupts reads in progress.
            _cts?.Cancel();
            foreach (var writer in _connectedClients.Values)
            {
                try { writer.Dispose(); } catch { }
            }
            _connectedClients.Clear();
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream? pipeServer = null;
                try
                {
                    // A new instance is made on each pass; MaxAllowedServerInstances lets
                    // connected clients and the waiting instance share the pipe name.
                    pipeServer = CreateSecuredPipeServer();

                    await pipeServer.WaitForConnectionAsync(token);

                    var clientId = Interlocked.Increment(ref _clientCounter);
                    // From here the handler owns and disposes the pipe, and the loop goes straight
                    // on to create the next instance.
                    _ = Task.Run(() => HandleClientAsync(pipeServer, clientId, token), token);
                }
                catch (OperationCanceledException)
                {
                    // The pipe that was waiting for a client is released with the server.
                    pipeServer?.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures, such as pipe creation failing, are logged and retried after
                    // a second; a cancellation during that delay ends the loop task.
                    pipeServer?.Dispose();
                    HelperClass.Log(nameof(IpcServer), $"Erro no loop do servidor de pipe: {ex.Message}", null, null, true, false);
                    await Task.Delay(1000, token);
                }
            }
        }

        private static NamedPipeServerStream CreateSecuredPipeServer()
        {
            // On Windows the pipe gets an access list: SYSTEM and Administrators get full control
            // and authenticated users get read/write, with the network deny rule shutting out
            // network logons. Elsewhere the pipe is created without an access list.
            if (OperatingSystem.IsWindows())
            {
                var pipeSecurity = new PipeSecurity();

                var networkSid = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                var authUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                pipeSecurity.AddAccessRule(new PipeAccessRule(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(adminSid, PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(authUsersSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // Local signed-in users (desktop clients) only: no anonymous callers, and none from the network.
                pipeSecurity.AddAccessRule(new PipeAccessRule(networkSid, PipeAccessRights.FullControl, AccessControlType.Deny));

                // Byte mode with 64 KB buffers; message boundaries come from the newline framing
                // in HandleClientAsync.
                return NamedPipeServerStreamAcl.Create(
                    IpcConstants.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 65536,
                    outBufferSize: 65536,
                    pipeSecurity);
            }
            else
            {
                return new NamedPipeServerStream(
                    IpcConstants.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 65536,
                    outBufferSize: 65536);
            }
        }

        private async Task HandleClientAsync(NamedPipeServerStream pipeServer, int clientId, CancellationToken token)
        {
            using (pipeServer)
            using (var reader = new System.IO.StreamReader(pipeServer, Encoding.UTF8))
            using (var writer = new System.IO.StreamWriter(pipeServer, new UTF8Encoding(false)) { AutoFlush = true })
            {
                // Registered before the initial status is sent, so broadcasts reach the client
                // from the start.
                _connectedClients[clientId] = writer;

                if (OnGetStatusRequested != null)
                {
                    try
                    {
                        var status = OnGetStatusRequested();
                        // The first packet a client gets is an unsolicited EventStatusChanged with
                        // no RequestId; a failure here is ignored and the session goes on.
                        var initialPacket = IpcPacket.Create(IpcMessageType.EventStatusChanged, status);
                        lock (writer) writer.WriteLine(JsonSerializer.Serialize(initialPacket));
                    }
                    catch { }
                }

                try
                {
                    while (!token.IsCancellationRequested && pipeServer.IsConnected)
                    {
                        string? json = await reader.ReadLineAsync(token);
                        // A null line means the client closed its end of the pipe.
                        if (json == null) break;

                        // Property names match case-insensitively. A literal "null" line is
                        // skipped, while malformed JSON throws and ends this client's session
                        // through the catch below.
                        var packet = JsonSerializer.Deserialize<IpcPacket>(json, HelperClass.case_insensitive);
                        if (packet == null) continue;

                        // Requests from one client are handled one at a time, in arrival order.
                        await ProcessPacketAsync(packet, writer);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The writer leaves the dictionary before the using blocks dispose it, so
                    // broadcasts stop targeting it.
                    _connectedClients.TryRemove(clientId, out _);
                }
            }
        }

        /// <summary>
        /// Each recognised request gets one ResponseSuccess or ResponseError line carrying its
        /// RequestId; a Type not listed here gets no reply.
        /// </summary>
        private async Task ProcessPacketAsync(IpcPacket packet, StreamWriter writer)
        {
            try
            {
                switch (packet.Type)
                {
                    case IpcMessageType.GetStatus:
                        var status = OnGetStatusRequested?.Invoke() ?? new StatusDto();
                        var respStatus = IpcPacket.Create(IpcMessageType.ResponseSuccess, status);
                        respStatus.RequestId = packet.RequestId;
                        lock (writer) writer.WriteLine(JsonSerializer.Serialize(respStatus));
                        break;

                    case IpcMessageType.TriggerRemap:
                        if (OnRemapRequested != null)
                        {
                            // The remap is started without waiting, so the success reply only
                            // means it began, and its exceptions never reach the client.
                            _ = Task.Run(async () => await OnRemapRequested());
                        }
                        var respRemap = IpcPacket.Create(IpcMessageType.ResponseSuccess, "Remapeamento disparado");
                        respRemap.RequestId = packet.RequestId;
                        lock (writer) writer.WriteLine(JsonSerializer.Serialize(respRemap));
                        break;

                    case IpcMessageType.TriggerBackup:
                        var backupDto = packet.GetData<TriggerBackupDto>();
                        // A request whose data does not parse, or one that arrives with no handler
                        // set, still gets the success reply.
                        if (backupDto != null && OnBackupRequested != null)
                        {
                            _ = Task.Run(async () => await OnBackupRequested(backupDto.RotinaId));
                        }
                        var respBackup = IpcPacket.Create(IpcMessageType.ResponseSuccess, "Backup disparado");
                        respBackup.RequestId = packet.RequestId;
                        lock (writer) writer.WriteLine(JsonSerializer.Serialize(respBackup));
                        break;

                    case IpcMessageType.SetEnvironment:
                        var envDto = packet.GetData<SetEnvironmentDto>();
                        if (envDto != null && OnSetEnvironmentRequested != null)
                        {
                            // This handler runs on the client's task before the reply, so an
                            // exception from it becomes a ResponseError.
                            OnSetEnvironmentRequested(envDto.Environment);
                        }
                        var respEnv = IpcPacket.Create(IpcMessageType.ResponseSuccess, "Ambiente atualizado");
                        respEnv.RequestId = packet.RequestId;
                        lock (writer) writer.WriteLine(JsonSerializer.Serialize(respEnv));
                        break;

                    case IpcMessageType.GetRecentLogs:
                        // With no log source set, the reply carries an empty array.
                        var logs = OnGetRecentLogsRequested?.Invoke() ?? Array.Empty<string>();
                        var respLogs = IpcPacket.Create(IpcMessageType.ResponseSuccess, logs);
                        respLogs.RequestId = packet.RequestId;
                        lock (writer) writer.WriteLine(JsonSerializer.Serialize(respLogs));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from GetData or a synchronous handler become a ResponseError with the
                // message; if that write fails as well, the error is dropped.
                var errPacket = IpcPacket.Create(IpcMessageType.ResponseError, ex.Message);
                errPacket.RequestId = packet.RequestId;
                try
                {
                    lock (writer) writer.WriteLine(JsonSerializer.Serialize(errPacket));
                }
                catch { }
            }
        }

        /// <summary>
        /// Serialises the packet once and writes the same line to every connected client; a client
        /// whose write fails is skipped but stays listed until its handler ends.
        /// </summary>
        public void BroadcastEvent<T>(IpcMessageType type, T data)
        {
            var packet = IpcPacket.Create(type, data);
            var json = JsonSerializer.Serialize(packet);
            foreach (var kvp in _connectedClients)
            {
                try
                {
                    // Locking the writer keeps this line from splitting a response being written
                    // by the client's own task.
                    lock (kvp.Value)
                    {
                        kvp.Value.WriteLine(json);
                    }
                }
                catch { }
            }
        }
    }
}
