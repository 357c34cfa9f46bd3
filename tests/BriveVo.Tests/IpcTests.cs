using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using BriveVo.Classes;
using BriveVo.Classes.IPC;
using Xunit;

namespace BriveVo.Tests;

/// <summary>A desktop client (IpcClient) against the agent in service mode, as ZaltaToWindowsService joins IpcServer.</summary>
[Collection("agent")]
public class IpcTests(StandIn standIn)
{
    [Fact]
    public void Client_receives_status_log_toast_progress_and_revocation_events_and_triggers_a_backup()
    {
        string uuid = standIn.PairNewMachine();
        string root = Directory.CreateTempSubdirectory("brivevo-ipc-").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "conteúdo");
        standIn.AddRoutine(uuid, 30, [root], due: false);

        var statuses = new ConcurrentQueue<StatusDto>();
        var logs = new ConcurrentQueue<LogEntryDto>();
        var toasts = new ConcurrentQueue<ToastNotificationDto>();
        var progress = new ConcurrentQueue<ProgressDto>();
        var revoked = new ConcurrentQueue<string>();
        var client = IpcClient.Instance;
        client.OnStatusReceived += statuses.Enqueue;
        client.OnLogReceived += logs.Enqueue;
        client.OnNotificationReceived += toasts.Enqueue;
        client.OnProgressReceived += progress.Enqueue;
        client.OnAccessRevoked += revoked.Enqueue;
        try
        {
            using (standIn.StartService())
            {
                StandIn.WaitUntil(() => Config.IsUpdateGateOpen, 30);
                client.Start();
                StandIn.WaitUntil(() => client.IsConnected && statuses.Any(s => s.MachineUUID == uuid), 30);

                HelperClass.Log("TesteIpc", "mensagem para a bandeja", showSnackBar: true);
                StandIn.WaitUntil(() => logs.Any(l => l.Metodo == "TesteIpc") && toasts.Any(t => t.Titulo == "TesteIpc" && t.Mensagem == "mensagem para a bandeja"), 20);

                client.TriggerBackupAsync(30).Wait();
                StandIn.WaitUntil(() => standIn.Machine(uuid).GetProperty("backupsDone").GetArrayLength() == 1, 30);
                Assert.Contains(progress, p => p.RotinaId == 30 && p.RotinaNome == "Rotina 30");

                MachineIdentityStore.Clear("revogada no teste");
                StandIn.WaitUntil(() => revoked.Contains("revogada no teste"), 10);
            }
        }
        finally
        {
            client.OnStatusReceived -= statuses.Enqueue;
            client.OnLogReceived -= logs.Enqueue;
            client.OnNotificationReceived -= toasts.Enqueue;
            client.OnProgressReceived -= progress.Enqueue;
            client.OnAccessRevoked -= revoked.Enqueue;
            client.Stop();
        }
    }

    /// <summary>Sends one request packet on its own connection and returns the reply to it.</summary>
    private static async Task<IpcPacket> Request(IpcPacket request)
    {
        using var pipe = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await pipe.ConnectAsync(cts.Token);
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        return await Send(request, reader, writer, cts.Token);
    }

    /// <summary>Writes a request and reads lines, each of which must be whole JSON, until its reply.</summary>
    private static async Task<IpcPacket> Send(IpcPacket request, StreamReader reader, StreamWriter writer, CancellationToken token)
    {
        await writer.WriteLineAsync(JsonSerializer.Serialize(request));
        while (true)
        {
            var packet = JsonSerializer.Deserialize<IpcPacket>((await reader.ReadLineAsync(token))!)!;
            if (packet.RequestId == request.RequestId) return packet;
        }
    }

    [Fact]
    public void Every_request_gets_its_whole_reply_while_the_agent_logs_from_another_thread()
    {
        standIn.PairNewMachine();
        using (standIn.StartService())
        {
            StandIn.WaitUntil(() => Config.IsUpdateGateOpen, 30);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Each log line is broadcast to every client as EventLogAppended, between the replies.
            var logging = Task.Run(() =>
            {
                while (!cts.IsCancellationRequested) HelperClass.Log("TesteConcorrencia", "linha enquanto o cliente pede", writeFile: false);
            });
            try
            {
                // Closed before the logging thread is awaited, since a client that no longer reads holds up the broadcast.
                using (var pipe = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.ConnectAsync(cts.Token).Wait();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    for (int i = 0; i < 150; i++)
                    {
                        var reply = Send(new IpcPacket { Type = IpcMessageType.GetRecentLogs }, reader, writer, cts.Token).Result;
                        Assert.Equal(IpcMessageType.ResponseSuccess, reply.Type);
                    }
                }
                // --status's one-shot query, whose connection gets the log events too, still reads a status.
                for (int i = 0; i < 100; i++)
                    Assert.Equal(App.Maquina_UUID, IpcClient.QueryStatusOnceAsync(3000).Result?.MachineUUID);
            }
            finally
            {
                cts.Cancel();
                logging.Wait();
            }
        }
    }

    [Fact]
    public void Remap_set_environment_and_recent_logs_requests_are_answered()
    {
        standIn.PairNewMachine();
        try
        {
            using (standIn.StartService())
            {
                StandIn.WaitUntil(() => Config.IsUpdateGateOpen, 30);

                var remap = Request(new IpcPacket { Type = IpcMessageType.TriggerRemap }).Result;
                Assert.Equal(IpcMessageType.ResponseSuccess, remap.Type);

                var setEnv = Request(IpcPacket.Create(IpcMessageType.SetEnvironment, new SetEnvironmentDto { Environment = AppEnvironment.Homologacao })).Result;
                Assert.Equal(IpcMessageType.ResponseSuccess, setEnv.Type);
                using (var saved = JsonDocument.Parse(File.ReadAllText(StandIn.EnvironmentFile)))
                {
                    Assert.Equal("Homologacao", saved.RootElement.GetProperty("Environment").GetString());
                    Assert.Equal("https://homolog.api.backup-agent.example/", saved.RootElement.GetProperty("ApiUrl").GetString());
                }
                Assert.Equal(AppEnvironment.Homologacao, EnvironmentConfig.CurrentEnvironment);

                HelperClass.Log("TesteLogsRecentes", "linha recente");
                StandIn.WaitUntil(() =>
                {
                    var logs = Request(new IpcPacket { Type = IpcMessageType.GetRecentLogs }).Result.GetData<string[]>();
                    return logs.Any(l => l.Contains("Ordem de remapeamento recebida via IPC"))
                        && logs.Any(l => l.EndsWith("[TesteLogsRecentes] linha recente"));
                }, 10);
            }
        }
        finally
        {
            EnvironmentConfig.Save(AppEnvironment.Producao);
            standIn.PointAgentHere();
        }
    }
}
