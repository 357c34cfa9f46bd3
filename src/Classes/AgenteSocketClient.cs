/*
 * Keeps one SignalR connection to the server's agent hub, through which the server pushes commands
 * and the agent reports backup progress and status. StartAsync builds the connection once,
 * carrying the uuid and token in both the query string and headers and routing through the
 * configured web proxy. It then registers the command handlers and connects. Dropped connections
 * are retried first by automatic reconnect under InfiniteRetryPolicy and then by a 5-second loop
 * on Closed, which also covers a failed first connect. StopAsync clears the started flag that ends
 * that loop, then stops and disposes the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using BriveVo.Classes.Logging;

namespace BriveVo.Classes
{
    public class AgenteSocketClient
    {
        private static AgenteSocketClient _instance;
        public static AgenteSocketClient Instance => _instance ??= new AgenteSocketClient();

        private HubConnection _hubConnection;
        private string _baseUrl;
        private string _uuid;
        private string _token;

        /// <summary>
        /// Set at the start of StartAsync and cleared by StopAsync. While true, later StartAsync
        /// calls do nothing and the Closed retry loop keeps running.
        /// </summary>
        private bool _isStarted;

        public bool IsConnected => _hubConnection?.State == HubConnectionState.Connected;

        public async Task StartAsync(string baseUrl, string uuid, string token)
        {
            // The flag is set before connecting. If this first connect fails, a second call still
            // returns here, and recovery is left to the retry loop.
            if (_isStarted) return;
            _isStarted = true;

            this._baseUrl = baseUrl;
            this._uuid = uuid;
            // A blank or whitespace token falls back to App.Machine_Secret.
            this._token = string.IsNullOrWhiteSpace(token) ? App.Machine_Secret : token;

            // Holds the Closed handler so the catch below can start the same retry loop when the
            // first connect throws.
            Func<Exception, Task> reconectar = null;
            try
            {
                // Both values are URL-escaped, and a null token becomes an empty token parameter.
                // A base URL ending in '/' has it trimmed, so the hub path never gets a double
                // slash.
                string url = $"{this._baseUrl.TrimEnd('/')}/hubs/agente?uuid={Uri.EscapeDataString(this._uuid)}&token={Uri.EscapeDataString(this._token ?? string.Empty)}";
                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(url, options =>
                    {
                        if (!string.IsNullOrWhiteSpace(this._uuid))
                        {
                            options.Headers["X-ZaltaTo-UUID"] = this._uuid;
                        }

                        if (!string.IsNullOrWhiteSpace(this._token))
                        {
                            options.Headers["X-ZaltaTo-Token"] = this._token;
                        }

                        // Aplicar proxy dinamicamente para o WebSocket e o Long Polling do SignalR (conforme configurações locais do Agente)
                        var proxy = NetworkSettings.Instance.GetWebProxy();
                        if (proxy != null)
                        {
                            options.Proxy = proxy;
                            options.WebSocketConfiguration = conf =>
                            {
                                conf.Proxy = proxy;
                            };
                        }
                    })
                    .WithAutomaticReconnect(new InfiniteRetryPolicy())
                    .Build();

                // The handler returns at once. The backup runs on the thread pool with a fresh
                // empty retry queue and a default cancellation token, and its exceptions are only
                // logged.
                _hubConnection.On<int>("IniciarBackup", (rotinaId) =>
                {
                    BackupClass.LastHandshakeTime = DateTime.Now;
                    HelperClass.Log("SignalR", $"Ordem push recebida: Iniciar backup da rotina ID {rotinaId}");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var retryQueue = new List<(int RotinaId, string RotinaNome, int TentativasRestantes, DateTime Proxima)>();
                            // An id of zero or less is passed as null instead of a routine id.
                            int? targetId = rotinaId > 0 ? rotinaId : null;
                            await BackupClass.ExecutarBackup(retryQueue, default, targetId);
                        }
                        catch (Exception ex)
                        {
                            HelperClass.Log("SignalR", $"Erro ao processar ordem push da rotina {rotinaId}: {ex.Message}");
                        }
                    });
                });

                _hubConnection.On("SolicitacaoRemapeamento", () =>
                {
                    BackupClass.LastHandshakeTime = DateTime.Now;
                    HelperClass.Log("SignalR", $"Ordem push recebida: Solicitação de remapeamento sob demanda");
                    _ = Task.Run(async () =>
                    {
                        var mapeamentoClass = new MapeamentoClass();
                        await mapeamentoClass.MapearComputador(false, false);
                    });
                });

                _hubConnection.On("SolicitacaoUpdate", () =>
                {
                    BackupClass.LastHandshakeTime = DateTime.Now;
                    HelperClass.Log("SignalR", $"Ordem push recebida: Solicitação de atualização do Agente sob demanda");
                    _ = Task.Run(async () =>
                    {
                        await Config.CheckUpdate();
                    });
                });

                // Listener do push de pareamento revogado / máquina desconectada pelo Portal
                _hubConnection.On<object>("AcessoRevogado", (payload) =>
                {
                    HelperClass.Log("SignalR", $"Ordem push recebida: Credencial revogada ou máquina desconectada pelo Portal ({payload}).");
                    // Unlike the other commands, this one does not stamp LastHandshakeTime. The
                    // identity is cleared before stopping, and StopAsync then clears _isStarted,
                    // which ends the Closed retry loop.
                    MachineIdentityStore.Clear("Credencial revogada remotamente pelo Portal zaltaTo.");
                    _ = Task.Run(async () =>
                    {
                        await StopAsync();
                    });
                });

                // Returns the Pasta to the hub as the invocation result. The listing runs
                // synchronously inside the handler rather than on Task.Run.
                _hubConnection.On<string, Pasta>("ListarDiretorios", (string caminho) =>
                {
                    BackupClass.LastHandshakeTime = DateTime.Now;
                    return ObterDiretorios(caminho);
                });

                _hubConnection.On<List<BriveVo.Classes.Database.DatabaseInstanceInfo>>("DetectarInstanciasBanco", () =>
                {
                    BackupClass.LastHandshakeTime = DateTime.Now;
                    HelperClass.Log("SignalR", $"Ordem push recebida: Detecção de instâncias de banco de dados sob demanda");
                    return BriveVo.Classes.Database.MySqlDetector.DetectMySqlInstances();
                });

                // Registered with empty bodies so these server messages are received and dropped.
                _hubConnection.On<object>("ProgressoBackup", (data) => { });
                _hubConnection.On<object>("StatusAgente", (msg) => { });
                _hubConnection.On<object>("MaquinaStatusChanged", (msg) => { });

                _hubConnection.Reconnecting += (error) =>
                {
                    HelperClass.Log("SignalR", "Conexão em tempo real oscilou. Reconectando automaticamente... (" + error?.Message + ")");
                    return Task.CompletedTask;
                };

                _hubConnection.Reconnected += (connectionId) =>
                {
                    BackupClass.LastHandshakeTime = DateTime.Now;
                    HelperClass.Log("SignalR", "Canal de tempo real reconectado com sucesso ao servidor!");
                    return Task.CompletedTask;
                };

                // Closed fires once automatic reconnect has given up, or after a connection that
                // was never reconnecting drops; this loop retries every 5 seconds until it starts,
                // the client is stopped, or the machine is revoked. A failed first connect runs
                // it too (catch below).
                _hubConnection.Closed += reconectar = async (error) =>
                {
                    // Reconexão manual de segurança em background se a conexão cair de forma brusca
                    // (ends too once a later StartAsync has connected a new connection)
                    while (_isStarted && !MachineIdentityStore.IsRevokedOrUnpaired && !IsConnected)
                    {
                        // The wait comes before each attempt, so even the first retry starts 5
                        // seconds after the drop.
                        await Task.Delay(5000);
                        try
                        {
                            // Rechecked after the delay because StopAsync or a revocation may have
                            // happened meanwhile. A failed attempt is swallowed and the loop waits
                            // again.
                            if (_hubConnection != null && _isStarted && !MachineIdentityStore.IsRevokedOrUnpaired)
                            {
                                await _hubConnection.StartAsync();
                                BackupClass.LastHandshakeTime = DateTime.Now;
                                break;
                            }
                        }
                        catch {}
                    }
                };

                await _hubConnection.StartAsync();
                BackupClass.LastHandshakeTime = DateTime.Now;
                HelperClass.Log("SignalR", "Conectado ao Hub de comando e controle em tempo real!");
            }
            catch (Exception ex)
            {
                // A failed first connect is retried by the same loop as a dropped connection.
                HelperClass.Log("SignalR", "Conexão ao Hub em tempo real em espera (" + ex.Message + "). Operando via polling de contingência.");
                // reconectar is null only when the failure came before the Closed handler was
                // assigned, such as while building the connection; then no retry starts. The task
                // is discarded, so StartAsync returns without waiting for a connection.
                if (reconectar != null) _ = reconectar(ex);
            }
        }

        // ── Métodos de Envio ativo via Socket (Outbound) ────────────────────

        public async Task ReportarProgressoAsync(int rotinaId, int progresso, string etapa, long bytesEnviados = 0, long velocidadeBps = 0)
        {
            try
            {
                // Sends only while connected and with a uuid. Otherwise, and on any send failure,
                // the report is dropped without error.
                if (IsConnected && _hubConnection != null && !string.IsNullOrEmpty(_uuid))
                {
                    await _hubConnection.SendAsync("ReportarProgresso", _uuid, rotinaId, progresso, etapa, bytesEnviados, velocidadeBps);
                }
            }
            catch (Exception) { }
        }

        public async Task ReportarStatusAsync(string status, string detalhe = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Same rule as ReportarProgressoAsync; the token cancels only this send.
                if (IsConnected && _hubConnection != null && !string.IsNullOrEmpty(_uuid))
                {
                    await _hubConnection.SendAsync("ReportarStatus", _uuid, status, detalhe, cancellationToken);
                }
            }
            catch (Exception) { }
        }

        public static Pasta ObterDiretorios(string caminho)
        {
            HelperClass.Log("SignalR", $"[ListarDiretorios] Requisitado pelo painel: '{caminho}'");

            // A blank path or "Root" asks for the top level: one child per drive or mount point,
            // keyed by its path.
            if (string.IsNullOrWhiteSpace(caminho) || caminho == "Root")
            {
                var root = new Pasta { Nome = "Root", Caminho = "Root" };
                foreach (var drive in BriveVo.Classes.Platform.PlatformProvider.Current.GetDrives())
                {
                    root.Pastas[drive.Path] = new Pasta { Nome = drive.Name, Caminho = drive.Path };
                }
                HelperClass.Log("SignalR", $"[ListarDiretorios] Retornando {root.Pastas.Count} unidades/pontos de montagem");
                return root;
            }

            // The path arrives URL-escaped and is decoded once.
            caminho = Uri.UnescapeDataString(caminho);

            var separator = Path.DirectorySeparatorChar;
            // Separators are normalised to the platform's, and a trailing one is added so the path
            // always names a directory; on Unix "/" is left as is. Example: on Windows "C:/Dados"
            // becomes "C:\Dados\".
            if (System.OperatingSystem.IsWindows())
            {
                caminho = caminho.Replace('/', '\\');
                if (!caminho.EndsWith('\\')) caminho += "\\";
            }
            else
            {
                caminho = caminho.Replace('\\', '/');
                if (!caminho.EndsWith('/') && caminho != "/") caminho += "/";
            }

            // The name is the last segment after trimming the trailing separator, e.g. "Dados"
            // from "C:\Dados\". For a root such as "/", nothing remains, so the whole path is used
            // as the name.
            string nomePasta = Path.GetFileName(caminho.TrimEnd(separator));
            if (string.IsNullOrEmpty(nomePasta)) nomePasta = caminho;

            var pasta = new Pasta { Nome = nomePasta, Caminho = caminho };

            try
            {
                // A missing directory yields this Pasta with no children rather than an error.
                if (Directory.Exists(caminho))
                {
                    var di = new DirectoryInfo(caminho);

                    // Subpastas
                    foreach (var sub in di.EnumerateDirectories())
                    {
                        // Each entry has its own try, so one unreadable child is skipped without
                        // ending the listing.
                        try
                        {
                            if (MapeamentoClass.ShouldIgnoreDirectory(sub)) continue;

                            // Child folder keys end in the separator, the same form caminho was
                            // given above.
                            string childPath = sub.FullName.EndsWith(separator) ? sub.FullName : sub.FullName + separator;
                            pasta.Pastas[childPath] = new Pasta { Nome = sub.Name, Caminho = childPath };
                        }
                        catch {}
                    }

                    // Arquivos
                    foreach (var file in di.EnumerateFiles())
                    {
                        try
                        {
                            // HasFlag with the combined mask is true only when a file is both
                            // Hidden and System, so only those files are skipped.
                            if (file.Attributes.HasFlag(FileAttributes.Hidden | FileAttributes.System))
                                continue;

                            string childPath = file.FullName;
                            pasta.Arquivos[childPath] = new ArquivoInfo
                            {
                                Nome = file.Name,
                                Tamanho = file.Length,
                                ModificadoPorUltimo = file.LastWriteTimeUtc
                            };
                        }
                        catch {}
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure is logged, and whatever was collected before it is still
                // returned.
                HelperClass.Log("ListarDiretorios", $"Erro ao listar '{caminho}': {ex.Message}");
            }

            HelperClass.Log("SignalR", $"[ListarDiretorios] Retornando {pasta.Pastas.Count} subpastas e {pasta.Arquivos.Count} arquivos para '{caminho}'");
            return pasta;
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Cleared first so that the Closed event raised by stopping exits the retry loop at
            // once, and so a later StartAsync can run again.
            _isStarted = false;
            if (_hubConnection != null)
            {
                try
                {
                    await _hubConnection.StopAsync(cancellationToken);
                    await _hubConnection.DisposeAsync();
                }
                catch { }
                // Nulled even when stop or dispose throws, so IsConnected reads false afterwards.
                _hubConnection = null;
            }
        }

        private sealed class InfiniteRetryPolicy : IRetryPolicy
        {
            public TimeSpan? NextRetryDelay(RetryContext retryContext)
            {
                // Returning null ends automatic reconnect, which raises Closed. The revoked state
                // also keeps the Closed loop from retrying.
                if (MachineIdentityStore.IsRevokedOrUnpaired)
                    return null;

                // The delay depends on the previous attempt count: 0 s, then 2 s, 5 s and 10 s,
                // then 30 s for every later attempt, so reconnecting never gives up on its own.
                return retryContext.PreviousRetryCount switch
                {
                    0 => TimeSpan.Zero,
                    1 => TimeSpan.FromSeconds(2),
                    2 => TimeSpan.FromSeconds(5),
                    3 => TimeSpan.FromSeconds(10),
                    _ => TimeSpan.FromSeconds(30)
                };
            }
        }
    }
}
