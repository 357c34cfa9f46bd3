/*
 * Runs the agent's backup cycles. ExecutarBackup fetches the routine list from the API through
 * GetRotinas. It claims the agent status, sets IsBackupRunning and stores a linked
 * CancellationTokenSource in a static field, which lets CancelActiveBackups stop the cycle from
 * outside. Each routine goes through ExecutarBackupPorRotina, where four concurrent stages share
 * one Channels instance to enumerate, split, process and upload blocks; a manifest is uploaded and
 * the per-routine state is saved afterwards. Each routine's outcome is reported to the backup-done
 * endpoint. Failed automated routines go into the caller's retry queue, which ExecutarBackupFalhas
 * serves one routine at a time under the same running flag and token field.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Threading.Channels;
using BriveVo.Backup;
using BriveVo.Classes.Database;
using BriveVo.Classes.Logging;
using static BriveVo.Backup.BackendUploader;
using static BriveVo.Classes.Database.MySqlDetector;
using static BriveVo.Classes.HelperClass;

namespace BriveVo.Classes
{
    internal partial class BackupClass
    {
        public static readonly int SegundosEntreBackupBloco = 5;
        /// <summary>
        /// Tentativas de enviar um bloco
        /// </summary>
        public static readonly int TentativaUploadBloco = 3;
        /// <summary>
        /// Minutos entre backups de falha
        /// </summary>
        public static readonly int MinutosEntreBackupFalha = 30;
        /// <summary>
        /// Starting number of remaining attempts given to a routine when it first enters the retry
        /// queue after an error.
        /// </summary>
        public static readonly int QuantidadeBackupFalha = 3;

        // Variável estática de controle manual para bloqueio garantido
        public static bool IsBackupRunning { get; private set; } = false;

        // Marcador de tempo de sucesso de handshake / polling na API web
        public static DateTime? LastHandshakeTime { get; set; } = null;

        // Cancellation scope do ciclo de backup atualmente em execução.
        private static CancellationTokenSource? _currentBackupCts;
        /// <summary>
        /// Serializes creating, disposing and cancelling _currentBackupCts, so a cancel request
        /// cannot hit a source while a cycle's finally block is disposing or replacing it.
        /// </summary>
        private static readonly object _backupCtsLock = new();

        /// <summary>
        /// Para uma emergência de shutdown cooperativo: emite cancelamento estruturado para todas as rotinas
        /// de backup ativas usando CPU, leitura de disco e uploads paralelos de uma só vez.
        /// </summary>
        public static void CancelActiveBackups()
        {
            // Holding the lock across both the check and Cancel keeps the source from being
            // disposed in between.
            lock (_backupCtsLock)
            {
                // The field is null between cycles, and an already cancelled source is skipped, so
                // repeated shutdown requests log only once per cycle.
                if (_currentBackupCts != null && !_currentBackupCts.IsCancellationRequested)
                {
                    HelperClass.Log("Backup", "Ordem de cancelamento global de rotinas ativas emitida (Shutdown cooperativo).");
                    try
                    {
                        // Cancel runs the callbacks registered on the token synchronously, and any
                        // exception they throw is swallowed so shutdown can continue.
                        _currentBackupCts.Cancel();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Outcome of one routine: Status holds a StatusEnum value and Finalizado is stamped at
        /// construction. Tamanho stays 0 unless the success path of ExecutarBackupPorRotina sets
        /// it.
        /// </summary>
        private class RespostaBackup
        {
            public RespostaBackup(int RotinaId, int Status, ulong Tamanho = 0)
            {
                this.RotinaId = RotinaId;
                this.Status = Status;
                this.Finalizado = DateTime.Now;
                this.Tamanho = Tamanho;
            }
            public int RotinaId { get; set; }
            public int Status { get; set; }
            public DateTime Finalizado { get; set; }
            public ulong Tamanho { get; set; }
        }
        /// <summary>
        /// Shape of the JSON returned by both the check and info endpoints, deserialized with the
        /// case_insensitive options.
        /// </summary>
        public record InfoRotinas
        {
            public required InfoBackup Info { get; set; }
            public List<RotinaLink> RotinasLink { get; set; } = [];
        }
        /// <summary>
        /// Cycle-wide settings. ExecutarBackup lowers MaxBackupSize after each routine and may
        /// replace it with the value the server returns. DoUpdate can also be forced on by a
        /// response header in GetRotinas.
        /// </summary>
        public class InfoBackup
        {
            public ulong MaxBackupSize { get; set; }
            public int BlockSize { get; set; }
            public int EmpresaId { get; set; }
            public int ClienteId { get; set; }
            public string EncriptionKey { get; set; } = "";
            public bool DoRemap { get; set; }
            public bool DoUpdate { get; set; }
        }
        /// <summary>
        /// Equality and hashing depend only on RotinaId, so two links with different URLs but the
        /// same id count as the same routine.
        /// </summary>
        public class RotinaLink : IEquatable<RotinaLink>
        {
            /// <summary>
            /// Replaced with a freshly loaded instance on every run of ExecutarBackupPorRotina, so
            /// a value left from an earlier run is never reused.
            /// </summary>
            public BackupState? BackupState { get; set; }
            public string Url { get; set; } = "";
            public string RotinaNome { get; set; } = "";
            /// <summary>
            /// Passed to the BackupState constructor, where the persisted state for this routine is
            /// located.
            /// </summary>
            public string? StateUrl { get; set; }
            public int RotinaId { get; set; }
            /// <summary>
            /// Only automated routines are added to the retry queue after an error.
            /// </summary>
            public bool IsAutomated { get; set; }

            public bool Equals(RotinaLink? other)
            {
                if (other == null)
                {
                    return false;
                }
                return other.RotinaId == this.RotinaId;
            }
            public override bool Equals(object? obj)
            {
                return Equals(obj as RotinaLink);
            }

            public override int GetHashCode()
            {
                // Derived from the same field Equals compares, so equal links always hash alike;
                // RotinaId 7 hashes to 35.
                return RotinaId * 5;
            }
        }
        /// <summary>
        /// retryQueue belongs to the caller and is changed in place. A targetRotinaId of null or
        /// not above zero fetches the whole routine list; a positive id fetches just that routine.
        /// </summary>
        public static async Task ExecutarBackup(
            List<(int RotinaId, string RotinaNome, int TentativasRestantes, DateTime Proxima)> retryQueue,
            CancellationToken stoppingToken = default,
            int? targetRotinaId = null)
        {
            // A revoked or unpaired machine returns without logging or changing status.
            if (stoppingToken.IsCancellationRequested || MachineIdentityStore.IsRevokedOrUnpaired)
            {
                return;
            }

            // While an update check or install holds the gate, no cycle starts. Only targeted
            // requests are logged, so routine polling does not fill the log.
            if (!Config.IsUpdateGateOpen)
            {
                if (targetRotinaId.HasValue)
                {
                    HelperClass.Log("Backup", $"Solicitação de backup para rotina ID {targetRotinaId.Value} bloqueada pelo Update-First Gate (verificação/aplicação de atualização em andamento).");
                }
                return;
            }

            // Aborta se já houver um backup rodando.
            if (IsBackupRunning)
            {
                if (targetRotinaId.HasValue)
                {
                    HelperClass.Log("Backup", $"Solicitação de backup para rotina ID {targetRotinaId.Value} ignorada: já existe uma rotina em execução.");
                }
                return;
            }

            // Checa o estado concorrente de forma síncrona e segura
            Tuple<string, string> StatusAnterior;
            // Moves the status to BuscandoBackup only if the current status passes the predicate.
            // StatusAnterior gets the replaced status, which is written back on the normal exit
            // paths.
            if (!AgentStateManager.UpdateStatus(StatusTypes.BuscandoBackup, (old) => StatusTypes.AcceptableStatesToAct.Contains(old), out StatusAnterior))
            {
                return;
            }

            // Set only after the status claim succeeds, so a refused claim never leaves the flag
            // stuck on.
            IsBackupRunning = true; // Trava atômica local de encerramento

            lock (_backupCtsLock)
            {
                // Disposes any source left by an earlier cycle before replacing it. The new source
                // is linked to stoppingToken, so either a service stop or CancelActiveBackups
                // cancels this cycle.
                _currentBackupCts?.Dispose();
                _currentBackupCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            }
            try
            {
                // Every later cancellation check in this cycle uses this token, not stoppingToken.
                CancellationToken token = _currentBackupCts.Token;
                InfoRotinas infoRotinas;
                if (targetRotinaId.HasValue && targetRotinaId.Value > 0)
                {
                    HelperClass.Log("Backup", $"Buscando parâmetros da rotina ID {targetRotinaId.Value}...");
                    infoRotinas = await GetRotinas(targetRotinaId.Value);
                }
                else
                {
                    infoRotinas = await GetRotinas();
                }

                // Reached only when GetRotinas returned without throwing, so the stamp marks a
                // successful API round trip.
                LastHandshakeTime = DateTime.Now;

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // An update request ends the cycle before any routine runs. CheckUpdate is started
                // without awaiting it, and the status is handed back first so the update can
                // proceed.
                if (infoRotinas.Info.DoUpdate)
                {
                    HelperClass.Log("Update", "Solicitação de atualização sob demanda recebida via polling HTTP (contingência SignalR). Acionando CheckUpdate()...");
                    AgentStateManager.CurrentStatus = StatusAnterior; // Restaura status para permitir gadget processar
                    _ = Task.Run(async () =>
                    {
                        await Config.CheckUpdate();
                    });
                    return;
                }

                // Unlike an update, a remap runs in the background and the backup cycle continues
                // alongside it.
                if (infoRotinas.Info.DoRemap)
                {
                    HelperClass.Log("Mapeamento", "Solicitação de remapeamento sob demanda recebida do painel web.");
                    _ = Task.Run(async () =>
                    {
                        MapeamentoClass mapeamento = new();
                        await mapeamento.MapearComputador(false, false);
                    });
                }

                // An empty list hands back the previous status. The finally block still releases
                // the running flag and the token source.
                if (infoRotinas.RotinasLink.Count == 0)
                {
                    if (targetRotinaId.HasValue)
                    {
                        HelperClass.Log("Backup", $"Rotina ID {targetRotinaId.Value} não retornou links para backup (pode não estar elegível ou sem arquivos vinculados).");
                    }
                    AgentStateManager.CurrentStatus = StatusAnterior; // Retorna ao estado anterior
                    return;
                }

                // Besides marking the phase, the Backup status keeps each routine's progress
                // pinger loop alive.
                AgentStateManager.CurrentStatus = StatusTypes.Backup;
                ElasticLog elasticLog = new("Backup", infoRotinas.Info.ClienteId, infoRotinas.Info.EmpresaId);

                {
                    if (infoRotinas.RotinasLink.Count > 0)
                    {
                        try
                        {
                            foreach (var rotina in infoRotinas.RotinasLink)
                            {
                                // Cancelamento cooperativo entre rotinas
                                if (token.IsCancellationRequested)
                                {
                                    HelperClass.Log("Backup", $"Ciclo de backup interrompido antes da rotina {rotina.RotinaNome} por encerramento de serviço.");
                                    break;
                                }

                                HelperClass.Log("Começando backup", rotina.RotinaNome);
                                // The per-routine fields are set just before the call, so each log
                                // entry for this routine carries its id and name and is marked as
                                // a normal run rather than a retry run.
                                ElasticLog rotinaLog = elasticLog;
                                rotinaLog.RotinaId = rotina.RotinaId;
                                rotinaLog.RotinaNome = rotina.RotinaNome;
                                rotinaLog.Contencao = false;

                                // The allowance passed in shrinks as earlier routines in the same
                                // cycle use it up.
                                RespostaBackup resposta = await ExecutarBackupPorRotina(rotina, rotinaLog, infoRotinas.Info.MaxBackupSize, infoRotinas.Info.BlockSize, infoRotinas.Info.EncriptionKey, token);

                                // A cancelled routine is neither reported nor queued for retry.
                                if (token.IsCancellationRequested)
                                {
                                    break;
                                }

                                // Tamanho is nonzero only after a successful pipeline, whose total
                                // stayed within the allowance, so the subtraction cannot go below
                                // zero. Example: allowance 10,000 minus a routine of 4,000 leaves
                                // 6,000 for the next routine.
                                infoRotinas.Info.MaxBackupSize -= resposta.Tamanho;

                                {
                                    // Reports the outcome. On success, the response body, if it
                                    // parses as a number, replaces the locally computed allowance.
                                    HttpResponseMessage response = await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/backupdone/{rotina.RotinaId}/{resposta.Status}?totalSize={resposta.Tamanho}");
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        // On failure the report is retried in the background up to
                                        // three times, five minutes apart, without blocking the
                                        // next routine. These retries never update the allowance.
                                        _ = Task.Run(async () =>
                                        {
                                            for (int i = 0; i < 3; i++)
                                            {
                                                HttpResponseMessage resp = await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/backupdone/{rotina.RotinaId}/{resposta.Status}?totalSize={resposta.Tamanho}");
                                                if (resp.IsSuccessStatusCode)
                                                {
                                                    break;
                                                }
                                                await Task.Delay(TimeSpan.FromMinutes(5));
                                            }
                                        });
                                    }
                                    else
                                    {
                                        if (ulong.TryParse(await response.Content.ReadAsStringAsync(), out ulong result))
                                        {
                                            infoRotinas.Info.MaxBackupSize = result;
                                        }
                                    }
                                }

                                // Only an automated routine that ended in Erro is queued. An
                                // existing entry keeps its count and time, so the queue holds at
                                // most one entry per routine. Any other outcome removes the
                                // routine's entry.
                                if (resposta.Status == StatusEnum.Erro && rotina.IsAutomated)
                                {
                                    if (!retryQueue.Any(q => q.RotinaId == rotina.RotinaId))
                                    {
                                        // Example: an error at 10:00 UTC schedules the first retry
                                        // for 10:30 UTC.
                                        DateTime proxima = DateTime.UtcNow.AddMinutes(MinutosEntreBackupFalha);
                                        retryQueue.Add((rotina.RotinaId, rotina.RotinaNome, QuantidadeBackupFalha, proxima));
                                    }
                                }
                                else
                                {
                                    retryQueue.RemoveAll(i => i.RotinaId == rotina.RotinaId);
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            HelperClass.Log("Backup", "Execução do ciclo de backup cancelada cooperativamente.");
                        }
                        catch (Exception ex)
                        {
                            // Marks the error and sends the innermost message available. The
                            // status is then overwritten by the restore that follows.
                            AgentStateManager.CurrentStatus = StatusTypes.Erro;
                            elasticLog.Enviar("Erro", ex.InnerException?.Message ?? ex.Message);
                        }

                        // Runs whether the loop finished, stopped at a break, or ended in one of
                        // the caught exceptions.
                        AgentStateManager.CurrentStatus = StatusAnterior;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                HelperClass.Log("Backup", "Operação de busca/execução de backup cancelada cooperativamente.");
            }
            catch (UnauthorizedAccessException)
            {
                // Máquina foi desvinculada ou credenciais revogadas no portal.
                // MachineIdentityStore.Clear() já foi chamado dentro de GetRotinas().
                // Não relança para não propagar ao Program.cs e deixar o host em estado inconsistente.
                return;
            }
            catch (Exception ex)
            {
                // Failures from GetRotinas, other than the unauthorized case, end up here, such as
                // a non-success response or a deserialization error.
                AgentStateManager.CurrentStatus = StatusTypes.Erro;
                HelperClass.Log("Backup", ex.Message);
            }
            finally
            {
                // Released on every exit, including returns from inside the try block, so the next
                // cycle or retry can start.
                IsBackupRunning = false; // Libera a trava exclusiva de execução

                lock (_backupCtsLock)
                {
                    _currentBackupCts?.Dispose();
                    _currentBackupCts = null;
                }
            }

            // Once the identity is cleared, the status is left as it is instead of being restored.
            if (!MachineIdentityStore.IsRevokedOrUnpaired)
            {
                AgentStateManager.CurrentStatus = StatusAnterior;
            }
        }

        /// <summary>
        /// Executa backup imediato de uma rotina com falha.
        /// CAMINHO RÁPIDO: busca dados completos em uma única requisição via GetRotinas,
        /// evitando roundtrips extras à API.
        /// </summary>
        public static async Task<int?> ExecutarBackupFalhas(int rotinaId, string nome, CancellationToken stoppingToken = default)
        {
            // A cycle already running (IPC or hub order) keeps the retry out, as in ExecutarBackup.
            if (stoppingToken.IsCancellationRequested || !Config.IsUpdateGateOpen || IsBackupRunning)
            {
                return null;
            }

            // The status is overwritten before the claim, so the claim below is judged against
            // Rodando and StatusAnterior reflects that value. Returns the routine's status when it
            // did not end in Erro, and null in every other case.
            AgentStateManager.CurrentStatus = StatusTypes.Rodando;
            Tuple<string, string> StatusAnterior;
            if (!AgentStateManager.UpdateStatus(StatusTypes.ContencaoFalha, (old) => StatusTypes.AcceptableStatesToAct.Contains(old), out StatusAnterior))
            {
                return null;
            }

            // Shares the running flag and token field with ExecutarBackup, so a retry and a full
            // cycle never run at the same time.
            IsBackupRunning = true;
            lock (_backupCtsLock)
            {
                _currentBackupCts?.Dispose();
                _currentBackupCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            }
            ElasticLog? elasticLog = null;
            try
            {
                CancellationToken token = _currentBackupCts.Token;

                // UMA ÚNICA requisição retorna tudo: rotina + links + info do backup
                InfoRotinas info = await GetRotinas(rotinaId);

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                InfoBackup infoBackup = info.Info;
                // The info endpoint returns a single routine. An empty list throws
                // ArgumentOutOfRangeException, which is caught below while elasticLog is still
                // null, so nothing is sent remotely.
                var rotina = info.RotinasLink[0]; // fast path: sempre exatamente 1 rotina
                // Contencao marks the log entries of this run as a retry run.
                elasticLog = new("Backup", infoBackup.ClienteId, infoBackup.EmpresaId)
                {
                    RotinaId = rotinaId,
                    RotinaNome = nome,
                    Contencao = true
                };

                AgentStateManager.CurrentStatus = StatusTypes.Backup;
                RespostaBackup resposta = await ExecutarBackupPorRotina(rotina, elasticLog, infoBackup.MaxBackupSize, infoBackup.BlockSize, infoBackup.EncriptionKey, token);
                if (token.IsCancellationRequested)
                {
                    return null;
                }

                // Only a result other than Erro is reported, and it is returned to the caller. An
                // Erro result falls through and returns null, so the caller decides what to do
                // with its queue entry.
                if (resposta.Status != StatusEnum.Erro)
                {
                    HttpResponseMessage response = await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/backupdone/{rotina.RotinaId}/{resposta.Status}?totalSize={resposta.Tamanho}");
                    if (!response.IsSuccessStatusCode)
                    {
                        // Same background report retry as in ExecutarBackup: three tries, five
                        // minutes apart.
                        _ = Task.Run(async () =>
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                HttpResponseMessage resp = await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/backupdone/{rotina.RotinaId}/{resposta.Status}?totalSize={resposta.Tamanho}");
                                if (resp.IsSuccessStatusCode)
                                {
                                    break;
                                }
                                await Task.Delay(TimeSpan.FromMinutes(5));
                            }
                        });
                    }

                    AgentStateManager.CurrentStatus = StatusAnterior;
                    return resposta.Status;
                }
            }
            catch (OperationCanceledException)
            {
                HelperClass.Log("Backup", "Contenção de falhas cancelada cooperativamente.");
            }
            catch (Exception ex)
            {
                AgentStateManager.CurrentStatus = StatusTypes.Erro;
                elasticLog?.Enviar("Erro contenção", ex.InnerException?.Message ?? ex.Message);
            }
            finally
            {
                IsBackupRunning = false; // Libera sempre em caso de falha ou sucesso

                lock (_backupCtsLock)
                {
                    _currentBackupCts?.Dispose();
                    _currentBackupCts = null;
                }
            }

            // Reached after an Erro result, a caught exception or a cancellation, and always
            // returns null.
            AgentStateManager.CurrentStatus = StatusAnterior;
            return null;
        }

        /// <summary>
        /// Backs up one routine. The steps are: fetch its file list, load its saved state, run the
        /// four-stage pipeline, then upload the manifest and save the state. Every failure is
        /// converted into a RespostaBackup through Retorna rather than thrown, so the caller always
        /// gets a status.
        /// </summary>
        private static async Task<RespostaBackup> ExecutarBackupPorRotina(
            RotinaLink rotina,
            ElasticLog rotinaLog,
            ulong MaxBackupSize,
            int BlockSize,
            string EncriptionKey,
            CancellationToken stoppingToken = default)
        {
            // Progress value read by the pinger task. It starts at 5 and is written as 30 or 85
            // after enumeration, 90 after upload and 100 after the manifest is saved.
            int currentProgress = 5;
            // Set in the outermost finally block, so the pinger loop stops once this method
            // returns by any path.
            bool rotinaTerminada = false;
            try
            {
                HelperClass.Log("Começando backup", $"Rotina '{rotina.RotinaNome}' iniciada.");
                rotinaLog.Enviar("Executando", $"Iniciando análise de arquivos da rotina '{rotina.RotinaNome}'...");

                _ = Task.Run(async () =>
                {
                    // Progress is pinged every 5 seconds while this routine runs and the global
                    // status is Backup. Failures are ignored, and the loop ends by itself once the
                    // routine returns or the status changes.
                    while (!Volatile.Read(ref rotinaTerminada) && AgentStateManager.CurrentStatus == StatusTypes.Backup)
                    {
                        try
                        {
                            int prog = Volatile.Read(ref currentProgress);
                            await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/ping/{rotina.RotinaId}?progresso={prog}");
                            await AgenteSocketClient.Instance.ReportarProgressoAsync(rotina.RotinaId, prog, "Executando");
                            if (App.IsServiceMode)
                            {
                                IPC.IpcServer.Instance.BroadcastEvent(IPC.IpcMessageType.EventProgressUpdated, new IPC.ProgressDto { RotinaId = rotina.RotinaId, RotinaNome = rotina.RotinaNome, Percentual = prog });
                            }
                        }
                        catch { }
                        // The delay falls outside the try, so it still runs after a failed ping
                        // and the loop never spins without waiting.
                        await Task.Delay(TimeSpan.FromSeconds(5));
                    }
                });

                // A null result is treated as failure to get the file list and ends the routine as
                // Erro.
                Dictionary<string, long>? arquivosRotinas = await GetFilesToBackup<Dictionary<string, long>>(rotina.Url, true);
                if (arquivosRotinas is null)
                {
                    return Retorna(rotina, StatusEnum.Erro, rotinaLog, $"Backup rotina {rotina.RotinaNome} não conseguiu pegar os arquivos.");
                }
                else
                {
                    // Entries whose path is empty or whitespace are dropped before they reach the
                    // pipeline.
                    arquivosRotinas = arquivosRotinas.Where(a => !string.IsNullOrWhiteSpace(a.Key)).ToDictionary();
                }

                // Load persisted backup state (per-rotina)
                rotina.BackupState = new BackupState(rotina.StateUrl, rotina.RotinaId);
                // Must finish before enumeration starts, because the same state object is passed
                // to the enumeration and upload stages.
                await rotina.BackupState.LoadAsync();

                // The protected path set may gain MySQL system files beyond the routine's own
                // list. The snapshot provider is built for that same set and disposed in the
                // finally block below.
                var pathsToProtect = EnsureMySqlSystemFilesIncluded(arquivosRotinas.Keys);
                var snapshotProvider = SnapshotProviderFactory.Create(pathsToProtect);

                try
                {
                    // This inner source lets one failed stage cancel its siblings without
                    // cancelling the whole cycle's token.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    CancellationToken token = cts.Token;

                    long thisBackupSize = 0;
                    var channels = new Channels(Channels.DefaultChannelCapacity, 100);

                    Stopwatch stopwatch = Stopwatch.StartNew();
                    Dictionary<string, List<BlockInfo>> fileBlocks = [];
                    List<string> deletedFiles = [];
                    EnumerationResult? enumResult = null;

                    try
                    {
                        // The four stages run concurrently and pass work through the shared
                        // channels. Each one is started with the inner token.
                        Task<EnumerationResult> enumerationTask = Task.Run(() => FileEnumerationProcess.Run(channels, pathsToProtect, rotina.BackupState!, token), token);
                        // The callback adds up the size of every block. When the running total
                        // goes over the allowance it throws. Example: with an allowance of 1,000,
                        // blocks of 600 and 500 reach 1,100 on the second block, which faults the
                        // splitter and ends the routine as Impedimento.
                        Task splitterTask = Task.Run(() => StreamBlockSplitter.Run(channels, BlockSize, size =>
                        {
                            if ((ulong)Interlocked.Add(ref thisBackupSize, size) > MaxBackupSize)
                            {
                                throw new SemMemoriaCustomException();
                            }
                        }, snapshotProvider, token), token);
                        Task processorTask = Task.Run(() => DataBlockProcessor.Run(channels, EncriptionKey, token), token);
                        // The uploader returns the manifest map from path to block list. Upload
                        // URLs are requested per batch of hashes.
                        Task<Dictionary<string, List<BlockInfo>>> uploaderTask = Task.Run(() => RunStreaming(channels, hashes => GetUploadUrls(hashes, rotina.BackupState!), rotina.BackupState!, token), token);

                        // Polls stage completion only until enumeration ends, so a stage that
                        // fails during the scan stops the whole pipeline at once.
                        while (!enumerationTask.IsCompleted)
                        {
                            var finished = await Task.WhenAny(enumerationTask, splitterTask, processorTask, uploaderTask);
                            if (finished.IsFaulted)
                            {
                                cts.Cancel();
                                channels.CompleteAll();
                                // Awaiting the faulted task rethrows its exception, so the catch
                                // blocks below see the real cause, such as
                                // SemMemoriaCustomException.
                                await finished; // propaga a exceção do primeiro stage com falha
                            }
                        }

                        enumResult = await enumerationTask;
                        // With nothing to process, progress jumps to 85, since little work remains
                        // beyond the manifest.
                        Volatile.Write(ref currentProgress, enumResult.FilesToProcess > 0 ? 30 : 85);
                        rotinaLog.Enviar("Executando", $"Varredura concluída: {enumResult.TotalFiles} arquivos analisados ({enumResult.MovedFiles.Count} movidos sem upload, {enumResult.FilesToProcess} a processar, {enumResult.FilesSkipped} inalterados).");

                        // The splitter and processor must finish before the uploader's result is
                        // read, so every block they produced has reached the upload stage.
                        await Task.WhenAll(splitterTask, processorTask);
                        fileBlocks = await uploaderTask;

                        // Merge detected renames and deletions into manifest
                        foreach (var (newPath, blocks) in enumResult.MovedFiles)
                        {
                            // Files detected as moved reuse their earlier block lists and are
                            // never uploaded again.
                            fileBlocks[newPath] = blocks;
                        }
                        deletedFiles = enumResult.DeletedFiles;
                        Volatile.Write(ref currentProgress, 90);
                    }
                    catch (SemMemoriaCustomException)
                    {
                        // Each failure path cancels the sibling stages and completes the channels
                        // before returning, so no stage is left blocked on a channel.
                        cts.Cancel();
                        channels.CompleteAll();
                        return Retorna(rotina, StatusEnum.Impedimento, rotinaLog, $"Backup rotina {rotina.RotinaNome} tamanho cheio.");
                    }
                    catch (OperationCanceledException)
                    {
                        cts.Cancel();
                        channels.CompleteAll();
                        HelperClass.Log("Backup", $"Backup da rotina {rotina.RotinaNome} interrompido cooperativamente por encerramento/reinício do serviço.");
                        rotinaLog.Enviar("Interrompido", $"Backup da rotina {rotina.RotinaNome} cancelado cooperativamente por encerramento do serviço.");
                        // Reported without awaiting it, so shutdown is not delayed.
                        _ = AgenteSocketClient.Instance.ReportarProgressoAsync(rotina.RotinaId, Volatile.Read(ref currentProgress), "Interrompido");
                        return Retorna(rotina, StatusEnum.Incompleto, rotinaLog, $"Backup rotina {rotina.RotinaNome} cancelado por parada de serviço.");
                    }
                    catch (Exception ex)
                    {
                        cts.Cancel();
                        channels.CompleteAll();
                        // The short message is logged locally and the exception text is sent
                        // remotely.
                        return Retorna(rotina, StatusEnum.Erro, rotinaLog, $"Backup rotina {rotina.RotinaNome} falha ao processar arquivos.", "Erro: " + ex.Message);
                    }
                    finally
                    {
                        // Runs on success as well, which closes the channels after a normal
                        // finish.
                        channels.CompleteAll();
                    }

                    // Stops before the manifest upload, so a cancelled run leaves the manifest and
                    // the saved state untouched.
                    if (token.IsCancellationRequested)
                    {
                        HelperClass.Log("Backup", $"Envio do manifesto ignorado: rotina {rotina.RotinaNome} cancelada.");
                        return Retorna(rotina, StatusEnum.Incompleto, rotinaLog, $"Backup rotina {rotina.RotinaNome} interrompido antes do envio de manifesto.");
                    }

                    try
                    {
                        // Uses the manifest URL the uploader already obtained. If it has none, the
                        // URL is requested with an empty hash list.
                        string? urlManifest = BackendUploader.ManifestUrl ?? (await GetUploadUrls([], rotina.BackupState!)).Manifest;
                        await PutFilesBackup(
                            urlManifest,
                            JsonSerializer.Serialize(new ManifestData
                            {
                                Size = thisBackupSize,
                                BackupTime = DateTime.Now,
                                Files = fileBlocks,
                                DeletedFiles = deletedFiles
                            }),
                            token);

                        // The state is saved only after the manifest upload succeeds, so a failed
                        // upload leaves the previous saved state in place.
                        await rotina.BackupState!.SaveAsync();
                        Volatile.Write(ref currentProgress, 100);
                    }
                    catch (Exception ex)
                    {
                        return Retorna(rotina, StatusEnum.Erro, rotinaLog, $"Backup rotina {rotina.RotinaNome} falha ao fazer upload de estado.", "Erro upload de estado: " + ex.Message);
                    }

                    stopwatch.Stop();

                    var metrics = GetLastMetrics();
                    var filesMoved = enumResult?.MovedFiles.Count ?? 0;
                    var filesSkipped = enumResult?.FilesSkipped ?? 0;
                    var totalFiles = enumResult?.TotalFiles ?? 0;
                    string mensageLocal = $"Concluído em {stopwatch.Elapsed:mm\\:ss}. " +
                        $"Arquivos: {totalFiles} total ({filesMoved} movidos sem upload, {filesSkipped} inalterados). " +
                        $"Deduplicação: {metrics.DedupBlocks} blocos ({HelperClass.FormatBytes(metrics.DedupBytes)}) economizados. " +
                        $"Enviados: {metrics.UploadedBlocks} blocos ({HelperClass.FormatBytes(metrics.UploadedBytes)}).";
                    // Reported as no change only when nothing was uploaded, deleted or moved.
                    string mensageAdicional = (thisBackupSize == 0 && deletedFiles.Count == 0 && filesMoved == 0) ? ", não houve alteração." : "";

                    rotinaLog.TamanhoModificado = thisBackupSize;
                    rotinaLog.DuracaoMinutos = TimeSpan.FromMilliseconds(stopwatch.ElapsedMilliseconds).TotalMinutes;
                    int status = StatusEnum.Ativo;
                    // File-level errors downgrade the result. It becomes Incompleto when some
                    // files made it into the manifest, and Erro when none did.
                    if (!channels.ErrorFiles.IsEmpty)
                    {
                        if (fileBlocks.Count > 0)
                        {
                            status = StatusEnum.Incompleto;
                            mensageAdicional += " Incompleto";
                        }
                        else
                        {
                            return Retorna(rotina, StatusEnum.Erro, rotinaLog, "Todos os arquivos deram erro");
                        }
                    }
                    RespostaBackup resposta = Retorna(rotina, status, rotinaLog, $"Backup rotina {rotina.RotinaNome} sucesso{mensageAdicional}", mensageLocal);
                    // The only path that sets Tamanho. Every other exit returns 0, so the caller's
                    // allowance does not shrink for those runs.
                    resposta.Tamanho = (ulong)thisBackupSize;
                    return resposta;
                }
                finally
                {
                    // Disposed even when a catch block above returns early.
                    snapshotProvider?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the pipeline block, such as loading the state or
                // building the snapshot provider, and reports them with the innermost message.
                AgentStateManager.CurrentStatus = StatusTypes.Erro;
                return Retorna(rotina, StatusEnum.Erro, rotinaLog, $"Backup rotina {rotina.RotinaNome} falha. {ex.Message}", "Erro: " + (ex.InnerException?.Message ?? ex.Message));
            }
            finally
            {
                Volatile.Write(ref rotinaTerminada, true);
            }
        }


        private static RespostaBackup Retorna(RotinaLink rotina, int status, ElasticLog rotinaLog, string localMessage, string? elasticMessage = null)
        {
            HelperClass.Log("Backup rotina", localMessage);
            if (status == StatusEnum.Ativo)
            {
                rotinaLog.Enviar("Sucesso", elasticMessage ?? localMessage);
            }
            else if (status == StatusEnum.Incompleto)
            {
                rotinaLog.Enviar("Sucesso - I", elasticMessage ?? localMessage);
            }
            else
            {
                rotinaLog.Enviar("Falha", elasticMessage ?? localMessage);
            }

            return new RespostaBackup(rotina.RotinaId, status);
        }

        public static async void ExecutarRestore(string caminho)
        {
            AgentStateManager.CurrentStatus = StatusTypes.Restore;
            var list = JsonSerializer.Deserialize<InfoRotinas>((await (await App.HttpClientInstance.GetAsync("agente/" + App.Maquina_UUID + "/check?getRotinas=true")).Content.ReadAsStringAsync())!, case_insensitive)!;
            ElasticLog elasticLog = new("Restore", list.Info.ClienteId, list.Info.EmpresaId);
            AgentStateManager.CurrentStatus = StatusTypes.Rodando;
        }

        /// <summary>
        /// With no Id it fetches the full routine list from the check endpoint; with an Id it
        /// fetches one routine from the info endpoint.
        /// </summary>
        private static async Task<InfoRotinas> GetRotinas(int? Id = null)
        {
            HttpResponseMessage responseAPI;

            if (Id is null)
            {
                responseAPI = await App.HttpClientInstance.GetAsync("agente/" + App.Maquina_UUID + "/check?getRotinas=true");
            }
            else
            {
                responseAPI = await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/info/{Id}");
            }

            // 401 / 406: credencial recusada ou dispositivo inelegível
            // 404: máquina UUID removida do portal (apenas no endpoint de registro geral)
            if (responseAPI.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotAcceptable
                || (responseAPI.StatusCode == HttpStatusCode.NotFound && Id is null))
            {
                // A 404 counts as unpairing only on the full-list endpoint. On the info endpoint
                // it falls through to the generic error below.
                string reason = $"Credencial recusada ou máquina desconectada no portal (HTTP {(int)responseAPI.StatusCode}).";

                // Clears the stored identity and stops the socket client in the background. The
                // thrown UnauthorizedAccessException is caught quietly by ExecutarBackup;
                // ExecutarBackupFalhas logs it as an ordinary error.
                MachineIdentityStore.Clear(reason);
                _ = Task.Run(async () => await AgenteSocketClient.Instance.StopAsync());

                throw new UnauthorizedAccessException(reason);
            }

            if (!responseAPI.IsSuccessStatusCode)
            {
                throw new Exception("Erro ao pegar rotinas da API");
            }

            // Property names are matched without regard to case through the shared
            // case_insensitive options.
            var infoRotinas = JsonSerializer.Deserialize<InfoRotinas>(await responseAPI.Content.ReadAsStringAsync(), case_insensitive)!;

            // The header can force DoUpdate on even when the body leaves it false. Any single
            // value equal to true, ignoring case and surrounding whitespace, is enough.
            if (responseAPI.Headers.TryGetValues("X-ZaltaTo-Update-Pending", out var pending))
            {
                foreach (var val in pending)
                {
                    if (string.Equals(val?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        infoRotinas.Info.DoUpdate = true;
                        break;
                    }
                }
            }

            return infoRotinas;
        }
    }
}
