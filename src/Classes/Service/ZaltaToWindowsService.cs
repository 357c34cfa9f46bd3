/*
 * Runs the backup agent as a hosted background service under the .NET Generic Host. It registers
 * with the Windows service manager or systemd, or can be started directly in console mode.
 * ExecuteAsync prepares configuration, starts the IPC server and the SignalR client, and blocks on
 * an update check. It then loops every five seconds to restore or bootstrap the machine identity,
 * run due backups and retry failed ones. Status lives in AgentStateManager behind CurrentStatus
 * and is pushed to IPC clients as a StatusDto. StopAsync tears down in a fixed order: status,
 * backup cancellation, VSS cleanup, channels, then the base host stop.
 */
using BriveVo.Backup;
using BriveVo.Classes.Logging;
using BriveVo.Classes.IPC;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace BriveVo.Classes.Service
{
    public class ZaltaToWindowsService : BackgroundService
    {
        /// <summary>
        /// Forwards to AgentStateManager, so every reader shares one status; Item1 becomes the
        /// DTO's StatusKey and Item2 its StatusText.
        /// </summary>
        public static Tuple<string, string> CurrentStatus
        {
            get => AgentStateManager.CurrentStatus;
            set => AgentStateManager.CurrentStatus = value;
        }

        /// <summary>
        /// Builds a fresh snapshot on each call. The connection mode is chosen three ways. A
        /// revoked or unpaired identity, or an empty secret, gives the pairing-wait text. Otherwise
        /// a connected socket client reports SignalR push, and anything else reports HTTP polling.
        /// IsServiceRunning is fixed to true, since only the running service produces this DTO.
        /// </summary>
        public static StatusDto GetStatusDto()
        {
            string rawVersion = Config.GetCurrentVersion();
            // In the homologation environment a tag is appended to the version, so "1.2.3" is
            // shown as "1.2.3 [HOMOLOG]"; other environments show the raw version.
            string versionFormatted = EnvironmentConfig.CurrentEnvironment == AppEnvironment.Homologacao 
                ? rawVersion + " [HOMOLOG]" 
                : rawVersion;

            string connectionMode = (MachineIdentityStore.IsRevokedOrUnpaired || string.IsNullOrWhiteSpace(App.Machine_Secret))
                ? "Aguardando Pareamento"
                : (AgenteSocketClient.Instance.IsConnected ? "Conectado (SignalR Push)" : "Conectado (Polling HTTP)");

            return new StatusDto
            {
                StatusKey = CurrentStatus.Item1,
                StatusText = CurrentStatus.Item2,
                Environment = EnvironmentConfig.CurrentEnvironment.ToString(),
                MachineUUID = App.Maquina_UUID ?? "",
                IsServiceRunning = true,
                Version = versionFormatted,
                ConnectionMode = connectionMode,
                LastHandshake = BackupClass.LastHandshakeTime?.ToString("HH:mm:ss") ?? "--:--:--"
            };
        }

        /// <summary>
        /// Blocks the calling thread until the host stops. Exceptions from building or running the
        /// host are logged here and not rethrown, so the caller always returns normally.
        /// </summary>
        public static void RunAsService()
        {
            try
            {
                HelperClass.Log("Service", "Iniciando Microsoft Generic Host para serviço de segundo plano (" + Environment.OSVersion.ToString() + ")...");
                
                // The default builder supplies configuration, logging and lifetime; the platform
                // integrations below are added to it before Build.
                var host = Host.CreateDefaultBuilder();

#pragma warning disable CA1416 // Validate platform compatibility
                // The service control manager integration is added only on Windows; on Linux the
                // same host gets the systemd integration below.
                if (OperatingSystem.IsWindows())
                {
                    // Ativa integração nativa do Microsoft Generic Host com o SCM (Service Control Manager) do Windows
                    host.UseWindowsService(options =>
                    {
                        // This is the name the service manager knows the service by when the host
                        // runs under it.
                        options.ServiceName = "BriveVo";
                    });
                }
#pragma warning restore CA1416
                // Under systemd (Type=notify) the host reports readiness and stopping; elsewhere it does nothing.
                if (OperatingSystem.IsLinux())
                {
                    host.UseSystemd();
                }

                // The hosted service is registered through DI, so the host creates its own
                // instance. RunAsConsoleAsync builds a separate one directly.
                host.ConfigureServices((hostContext, services) =>
                    {
                        // Configura shutdown gracioso controlado (15 segundos de timeout no host nativo)
                        services.Configure<HostOptions>(opts =>
                        {
                            // This bounds the whole host shutdown. StopAsync below waits up to 5
                            // seconds for backups and 2 seconds for the socket client, which fits
                            // inside this window.
                            opts.ShutdownTimeout = TimeSpan.FromSeconds(15);
                        });

                        services.AddHostedService<ZaltaToWindowsService>();
                    })
                    .Build()
                    .Run();

                HelperClass.Log("Service", "Host do serviço finalizou ciclo de execução normalmente.");
            }
            catch (OperationCanceledException)
            {
                HelperClass.Log("Service", "Serviço encerrado graciosamente (OperationCanceledException capturada com sucesso).");
            }
            catch (Exception ex)
            {
                HelperClass.Log("ServiceCritical", "Exceção capturada no host do serviço: " + ex.Message);
            }
        }

        /// <summary>
        /// Each of the five steps has its own try block, so a failure in one step is logged and the
        /// later steps still run. The finally block sets the stopped status even when the base stop
        /// throws.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            HelperClass.Log("Service", "=== INICIANDO DESLIGAMENTO GRACIOSO DO ZALTATO SERVICE ===");

            // 1. Define status como Parando para notificar GUI via IPC
            try
            {
                HelperClass.Log("Service", "[StopAsync] [1/5] Notificando clientes IPC da transição de status para 'Parando'...");
                CurrentStatus = StatusTypes.Parando;
            }
            catch (Exception ex) { HelperClass.Log("Service", $"[StopAsync] [1/5] Aviso ao notificar status de parada: {ex.Message}"); }

            // 2. Cancela operações de backup ativas (cooperativo de pipelines C# e streaming privilegiado VShadow)
            try
            {
                HelperClass.Log("Service", "[StopAsync] [2/5] Solicitando cancelamento cooperativo de rotinas de backup em andamento...");
                // Cancellation is requested first. The wait below only observes IsBackupRunning
                // and cannot force a running backup to end.
                BackupClass.CancelActiveBackups();

                // Aguarda até 5 segundos a finalização voluntária do backup em curso
                if (BackupClass.IsBackupRunning)
                {
                    HelperClass.Log("Service", "[StopAsync] [2/5] Backup ativo detectado. Aguardando até 5 segundos para finalização segura dos pipelines...");
                    // Polls every 250 ms until the backup finishes or 5 seconds pass, which is at
                    // most about 20 checks. If the host's token is cancelled first, Task.Delay
                    // throws and the OperationCanceledException handler ends the wait.
                    DateTime waitDeadline = DateTime.UtcNow.AddSeconds(5);
                    while (BackupClass.IsBackupRunning && DateTime.UtcNow < waitDeadline)
                    {
                        await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                    }
                    HelperClass.Log("Service", $"[StopAsync] [2/5] Estado do backup após aguardo: IsRunning={BackupClass.IsBackupRunning}");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { HelperClass.Log("Service", $"[StopAsync] [2/5] Aviso durante cancelamento de backups: {ex.Message}"); }

            // 3. Garante limpeza determinística de snapshots VSS criados pelo agente.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    HelperClass.Log("Service", $"[StopAsync] [3/5] Verificando integridade de VSS Snapshots (Ativos: {Backup.VssSnapshotManager.ActiveSnapshotCount})...");
                    // This runs after backups were cancelled, so snapshots left behind by a
                    // cancelled run are released before the process exits.
                    Backup.VssSnapshotManager.ForceCleanupAllSnapshots();
                }
                catch (Exception ex) { HelperClass.Log("Service", $"[StopAsync] [3/5] Aviso na liberação de VSS Snapshots: {ex.Message}"); }
            }

            // 4. Desconecta SignalR e fecha servidor IPC Named Pipes
            try
            {
                HelperClass.Log("Service", "[StopAsync] [4/5] Notificando servidores remotos e desconectando canais (SignalR e IPC)...");
                try
                {
                    // A single 2-second token covers both the offline report and the disconnect,
                    // so together they get 2 seconds. Any failure here is dropped without a log
                    // entry.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await AgenteSocketClient.Instance.ReportarStatusAsync("Offline", "Serviço parado pelo sistema", cts.Token).ConfigureAwait(false);
                    await AgenteSocketClient.Instance.StopAsync(cts.Token).ConfigureAwait(false);
                }
                catch { }

                try 
                { 
                    // ExecuteAsync's finally block also calls Stop when the loop ends, so Stop can
                    // run twice during one shutdown.
                    IpcServer.Instance.Stop(); 
                }
                catch (Exception ex) { HelperClass.Log("Service", $"[StopAsync] [4/5] Aviso ao parar IPC Server: {ex.Message}"); }
            }
            catch (Exception ex) { HelperClass.Log("Service", $"[StopAsync] [4/5] Aviso ao encerrar canais: {ex.Message}"); }

            // 5. Conclui StopAsync do Host Nativo
            try
            {
                HelperClass.Log("Service", "[StopAsync] [5/5] Concluindo desligamento gracioso com Microsoft Generic Host...");
                // BackgroundService.StopAsync cancels stoppingToken and waits for ExecuteAsync to
                // finish, or for the given token, whichever comes first. The main loop therefore
                // exits during this step.
                await base.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { HelperClass.Log("Service", $"[StopAsync] [5/5] Aviso durante parada do host base: {ex.Message}"); }
            finally
            {
                // Set last, so IPC clients see the stopped state only after every step above has
                // run.
                CurrentStatus = StatusTypes.Parado;
                HelperClass.Log("Service", "=== DESLIGAMENTO GRACIOSO DO ZALTATO SERVICE CONCLUÍDO COM SUCESSO ===");
            }
        }

        // Método utilizado para rodar em Console (Debug)
        public static async Task RunAsConsoleAsync(CancellationToken cancellationToken = default)
        {
            Console.WriteLine("Iniciando BriveVo em modo Console (Debug)... Pressione Ctrl+C para encerrar.");
            // The instance is created without a host. StartAsync begins ExecuteAsync and returns
            // once that method first yields, not when it finishes.
            var service = new ZaltaToWindowsService();
            
            // Inicia o serviço no console
            await service.StartAsync(cancellationToken);

            // Aguarda de forma indefinida até ser cancelado (Ctrl+C ou CancellationToken passado)
            try
            {
                // With the default token this delay never completes. Stopping relies on the caller
                // cancelling the token it passed in.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }

            // CancellationToken.None is used because the caller's token is already cancelled here;
            // passing it would cut short the waits inside StopAsync.
            await service.StopAsync(CancellationToken.None);
        }

        /// <summary>
        /// The startup order matters. Native DLLs are prepared before any VSS use. Machine identity
        /// and API configuration come before the socket client, which reads App.Maquina_UUID and
        /// App.Machine_Secret. The IPC callbacks are set before the IPC server starts.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                HelperClass.Log("Service", "ZaltaTo Windows Service inicializando...");

                // Carrega backup.dll e vshadow.exe da cache extraída embutida antes de qualquer chamada symlink/VSS
                if (OperatingSystem.IsWindows())
                {
                    Backup.VssSnapshotManager.EnsureNativeDlls();
                }

                Config.SetaUUID();
                await Config.ConfiguraAPI();

                // Setting Running before the IPC server starts means the first status request
                // already sees it.
                CurrentStatus = StatusTypes.Rodando;
                
                ConfigureIpcServer();
                IpcServer.Instance.Start();

                // Started without awaiting, so a slow or failing connection doesn't delay the
                // update gate. Exceptions thrown inside this task are not observed here.
                _ = Task.Run(async () =>
                {
                    await AgenteSocketClient.Instance.StartAsync(Auth.BaseUrl, App.Maquina_UUID, App.Machine_Secret);
                }, stoppingToken);
                
                // ====================================================================================
                // GATILHO OBRIGATÓRIO UPDATE-FIRST: ingestão de atualizações bloqueante em startup
                // ====================================================================================
                HelperClass.Log("Service", "Executando verificação inicial obrigatória de atualização (Update-First Gate)...", showSnackBar: true);
                // A false result means an update is being applied. The service then parks on an
                // infinite delay until it is stopped. That delay throws on cancellation, which
                // leads to the outer OperationCanceledException handler, so the return is not
                // reached in practice.
                if (!await Config.CheckUpdate())
                {
                    HelperClass.Log("Service", "Atualização detectada e em aplicação. Busca de jobs de backup permanecerá bloqueada até o reinício do serviço atualizado.", showSnackBar: true);
                    // Mantém o serviço vivo, porém com o gate de backup fechado por IsUpdateGateOpen == false.
                    await Task.Delay(Timeout.Infinite, stoppingToken);
                    return;
                }

                // Repeats the update check every 4 hours, with the first check 4 hours after
                // startup. The result is ignored here; the backup gate reads
                // Config.IsUpdateGateOpen instead. Stopping the service makes the delay throw and
                // ends this task.
                _ = Task.Run(async () =>
                {
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        await Task.Delay(TimeSpan.FromHours(4), stoppingToken);
                        await Config.CheckUpdate();
                    }
                }, stoppingToken);

                // Owned by this loop and passed to ExecutarBackup. The loop itself only rewrites
                // or removes entries, so new entries can only arrive through that call.
                var retryQueue = new System.Collections.Generic.List<(int RotinaId, string Nome, int RemainingAttempts, DateTime NextAttemptTime)>();

                // ====================================================================================
                // MODELO CORPORATIVO ZERO FRICÇÃO: Bootstrap Silencioso (Pairing-Less)
                // ====================================================================================
                bool silentBootstrapAttempted = false;

                // Each pass ends with a 5-second wait. silentBootstrapAttempted, declared just
                // above, limits silent bootstrap to one try per service run.
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // 1. Validação da Identidade Zero-Trust (Pairing-Less Bootstrap)
                        bool hasValidIdentity = !string.IsNullOrWhiteSpace(App.Machine_Secret) && !MachineIdentityStore.IsRevokedOrUnpaired;
                        
                        // Without a valid identity there are three paths. An identity stored on
                        // disk is restored and the socket client reconnects. Failing that, one
                        // silent bootstrap is tried if the machine isn't marked revoked. Otherwise
                        // the service broadcasts its status and waits, skipping backups for that
                        // pass.
                        if (!hasValidIdentity)
                        {
                            var storedIdentity = MachineIdentityStore.Load();
                            if (storedIdentity != null && !string.IsNullOrWhiteSpace(storedIdentity.MachineSecret))
                            {
                                App.Maquina_UUID = storedIdentity.MachineUuid;
                                App.Machine_Secret = storedIdentity.MachineSecret;
                                MachineIdentityStore.IsRevokedOrUnpaired = false;
                                // The restored credentials are applied to the shared HTTP client
                                // before any backup in this same pass makes a request.
                                MachineIdentityStore.ApplyHeadersToHttpClient(App.HttpClientInstance);
                                
                                CurrentStatus = StatusTypes.Rodando;
                                HelperClass.Log("Service", "Cofre de identidade Zero-Trust detectado em disco! Reconectando canais autenticados...", showSnackBar: true);

                                // The client is stopped before restarting with the restored
                                // credentials. The restart is not awaited, so the backup step in
                                // this pass can run before the reconnection completes.
                                await AgenteSocketClient.Instance.StopAsync();
                                _ = Task.Run(() => AgenteSocketClient.Instance.StartAsync(Auth.BaseUrl, App.Maquina_UUID, App.Machine_Secret), stoppingToken);
                            }
                            else if (!MachineIdentityStore.IsRevokedOrUnpaired && !silentBootstrapAttempted)
                            {
                                silentBootstrapAttempted = true;
                                
                                // On success the pass continues straight to the backup step. On
                                // failure with no secret set, the machine is marked unpaired, so
                                // later passes take the waiting branch unless an identity file
                                // appears on disk.
                                bool silentSuccess = await MachineIdentityStore.EnsureIdentityOrSilentBootstrapAsync();
                                
                                if (!silentSuccess && string.IsNullOrWhiteSpace(App.Machine_Secret))
                                {
                                    MachineIdentityStore.IsRevokedOrUnpaired = true;
                                    CurrentStatus = new Tuple<string, string>("aviso", "Aguardando pareamento");
                                }
                            }
                            else
                            {
                                // Aguarda pareamento via IPC ou mantém em espera passiva silenciosa
                                IpcServer.Instance.BroadcastEvent(IpcMessageType.EventStatusChanged, GetStatusDto());
                                // continue skips the backup step, the retries and the 5-second
                                // delay at the bottom, so each waiting pass pauses exactly once.
                                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                                continue;
                            }
                        }

                        // 3. Execução do Backup se não estiver bloqueado
                        if (Config.IsUpdateGateOpen && !BackupClass.IsBackupRunning && !MachineIdentityStore.IsRevokedOrUnpaired && CurrentStatus != StatusTypes.Update && CurrentStatus != StatusTypes.BuscandoUpdate)
                        {
                            // A backup starts only if the update gate is open, no backup is
                            // already running, the machine is paired, and the status is neither an
                            // update nor an update search.
                            await BackupClass.ExecutarBackup(retryQueue, stoppingToken);
                        }

                        // 4. Processamento da fila de retentativas (Retry Queue)
                        var now = DateTime.UtcNow;
                        // Iterating backwards keeps indices valid after RemoveAt. An entry with 3
                        // attempts that fails is rewritten with 2 attempts, due
                        // MinutosEntreBackupFalha minutes later. A failure with 1 attempt left, or
                        // any non-null result, removes the entry.
                        for (int i = retryQueue.Count - 1; i >= 0; i--)
                        {
                            var item = retryQueue[i];
                            if (now >= item.NextAttemptTime)
                            {
                                int queuedId = item.RotinaId;
                                string queuedName = item.Nome;
                                int attempts = item.RemainingAttempts;

                                // Due retries run one after another in this loop, so a long retry
                                // delays the next pass.
                                int? retryResult = await BackupClass.ExecutarBackupFalhas(queuedId, queuedName, stoppingToken);
                                if (retryResult == null && attempts > 1)
                                {
                                    // Falhou novamente, recoloca na fila com intervalo atualizado e uma tentativa a menos
                                    retryQueue[i] = (queuedId, queuedName, attempts - 1, now.AddMinutes(BackupClass.MinutosEntreBackupFalha));
                                }
                                else
                                {
                                    // Se retornou resultado ou se esgotou as tentativas (null e attempts == 1), removemos da fila
                                    retryQueue.RemoveAt(i);
                                }
                            }
                        }

                        // Transmite notificação de status periodicamente ou caso mude o status para atualização instantânea na GUI
                        IpcServer.Instance.BroadcastEvent(IpcMessageType.EventStatusChanged, GetStatusDto());
                    }
                    catch (Exception ex)
                    {
                        // Any exception in a pass drops every pending retry, not only the one that
                        // failed.
                        retryQueue.Clear(); // Limpa a fila em caso de falha catastrófica no ciclo (ex: queda de rede cravada)
                        HelperClass.Log("ServiceLoop", "Erro no ciclo de backup: " + ex.Message);
                    }

                    // When the service is stopping, this delay throws and the loop is left through
                    // the outer OperationCanceledException handler.
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Parada cooperativa — não é erro.
            }
            catch (Exception ex)
            {
                HelperClass.Log("ServiceCritical", "Falha crítica no serviço: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the update-gate park and critical failures,
                // so the IPC server is always stopped.
                IpcServer.Instance.Stop();
                HelperClass.Log("Service", "ZaltaTo Windows Service finalizado.");
            }
        }

        /// <summary>
        /// Sets the callbacks that the IPC server invokes for client requests. It must run before
        /// IpcServer.Start so early requests find handlers.
        /// </summary>
        private static void ConfigureIpcServer()
        {
            var ipc = IpcServer.Instance;
            ipc.OnGetStatusRequested = () => GetStatusDto();
            ipc.OnRemapRequested = async () =>
            {
                HelperClass.Log("Service", "Ordem de remapeamento recebida via IPC.", showSnackBar: true);
                var mapeamento = new MapeamentoClass();
                await mapeamento.MapearComputador(false, false);
            };

            ipc.OnBackupRequested = async (int rotinaId) =>
            {
                HelperClass.Log("Service", $"Ordem de execução manual de backup recebida via IPC para rotina {rotinaId}.", showSnackBar: true);
                // The manual run gets its own throwaway queue, so failures from it are not retried
                // by the main loop. It runs with CancellationToken.None, which does not tie it to
                // stoppingToken, and a routine id of zero or less is passed as null.
                var retryQueue = new System.Collections.Generic.List<(int RotinaId, string Nome, int RemainingAttempts, DateTime NextAttemptTime)>();
                await BackupClass.ExecutarBackup(retryQueue, CancellationToken.None, rotinaId > 0 ? rotinaId : null);
            };

            ipc.OnSetEnvironmentRequested = (env) =>
            {
                HelperClass.Log("Service", $"Alteração de ambiente para {env} recebida via IPC.", showSnackBar: true);
                EnvironmentConfig.Save(env);
                // After the new environment is saved, the status is reset to Running.
                CurrentStatus = StatusTypes.Rodando;
            };

            ipc.OnGetRecentLogsRequested = () =>
            {
                try
                {
                    string logDir = System.IO.Path.Combine(Config.Root, "Zaltato_log");
                    if (!System.IO.Directory.Exists(logDir)) return Array.Empty<string>();

                    var dir = new System.IO.DirectoryInfo(logDir);
                    var latestFile = dir.GetFiles("*.txt")
                                        .OrderByDescending(f => f.LastWriteTime)
                                        .FirstOrDefault();
                    if (latestFile != null && System.IO.File.Exists(latestFile.FullName))
                    {
                        var allLines = System.IO.File.ReadAllLines(latestFile.FullName);
                        return allLines.Length > 200 ? allLines[^200..] : allLines;
                    }
                }
                catch { }
                return Array.Empty<string>();
            };
        }
    }
}
