using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using BriveVo.Classes.Logging;
using BriveVo.Backup;

namespace BriveVo.Classes
{
    /// <summary>
    /// Static helpers for startup, identity, updates and process control. All state here is
    /// process-wide.
    /// </summary>
    internal class Config
    {
        /// <summary>
        /// Windows uses the .exe name and other systems use the lowercase binary name. CheckUpdate,
        /// IniciarComSO and CopyToRootDirectory all combine this name with Root.
        /// </summary>
        public static readonly string ExeName = OperatingSystem.IsWindows() ? "BriveVo.exe" : "brivevo";

        public const string ServiceExeName = "ZaltaTo_Service.exe";
        public const string AgentExeName = "BriveVo.exe";
        public static readonly string LnkName = "BriveVo.lnk";
        /// <summary>
        /// Path of the running binary. When the main module is not available it falls back to the
        /// base directory, which is a folder rather than a file.
        /// </summary>
        public static readonly string CurrentPath = Process.GetCurrentProcess().MainModule?.FileName
                                                     ?? AppContext.BaseDirectory;



        /// <summary>
        /// Settable, and read at call time wherever it is combined with ExeName, so a change
        /// affects later calls only.
        /// </summary>
        public static string Root { get; set; } = Classes.Platform.PlatformProvider.Current.GetDefaultRootPath();

        // Processor
        public static int MaxParallelism = Convert.ToInt32(
            Math.Ceiling(Environment.ProcessorCount * 0.75 * 2.0));

        /// <summary>
        /// Feature-flag de Update‑First (ADR‑0001 / ADR‑0006 §2). Fica setada para <c>true</c>
        /// apenas após <see cref="CheckUpdate"/> ser concluída (ou falhar por contingência
        /// recuperável), permitindo que os jobs de backup acessem a API e carreguem dados no
        /// <see cref="AppModel"/>. Enquanto estiver <c>false</c> os consumidores devem aguardar
        /// ou entrar em back‑off — nunca solicitar jobs sem ter confirmado a versão atual.
        /// </summary>
        public static volatile bool IsUpdateGateOpen = false;

        /// <summary>
        /// Celular de ConfigModel
        /// </summary>
        private class Versao
        {
            /// <summary>
            /// Número da versão
            /// </summary>
            public required string Numero { get; set; }
            /// <summary>
            /// Caminho para o arquivo de atualização
            /// </summary>
            public required string Link { get; set; }
            /// <summary>
            /// Caso necessite ou não da atualização
            /// </summary>
            public bool Update { get; set; }
        }

        /// <summary>
        /// Lê o número de versão da assembly em execução. Lida com scheme CI-friendly
        /// do zaltato-package.yml (ex.: <c>major.minor.build.yyMMddHHmm</c>, onde o último
        /// segmento representa um timestamp em horário Brasil): quando a assembly é
        /// re-gravada via WriteIfChanged só os dois últimos campos mudam, então o
        /// <c>.Version</c> simples não serve como chave do Update-First Gate.
        /// Preferimos a <c>InformationalVersionAttribute</c>, que carrega uma string
        /// semântica estável entre rodadas de CI (ex.: <c>1.3.2.0+100</c>) — só truncamos
        /// o sufixo de build-metadata (após <c>+</c>). Cai para o <c>.Version</c>
        /// completo se o atributo não estiver presente (preserva compatibilidade com
        /// builds sem SourceRevisionId / sem InformationalVersionAttribute customizado).
        /// </summary>
        public static string GetCurrentVersion()
        {
            string? informational = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informational))
                return informational.Split('+')[0].Trim();

            // Fallback: Version completa (mantém compatibilidade com builds antigos).
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.3.2.0";
        }

        /// <summary>
        /// Extrai o binário headless (ZaltaTo_Service.exe) que foi embutido como recurso
        /// no assembly principal da interface. Garante desacoplamento total entre
        /// a interface de bandeja (BriveVo.exe) e o runtime orquestrador do agente
        /// (ZaltaTo_Service.exe), que opera como processo Headless independente de qualquer
        /// topologia gráfica do usuário logado (ADR-0008).
        /// </summary>
        public static bool ExtractServiceBinary(string targetServicePath)
        {
            // Returns false instead of throwing. A missing resource, a null stream or any I/O
            // error all end in false, and only the exception path is logged.
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // Procura o recurso compactado.
                string? resourceName = asm.GetManifestResourceNames()
                    .FirstOrDefault(r => r.EndsWith("ZaltaTo_Service.exe.gz", StringComparison.OrdinalIgnoreCase));

                // The resource is matched by name suffix, case-insensitively, and the first match
                // wins, so the namespace prefix it was embedded under does not matter.
                if (string.IsNullOrEmpty(resourceName))
                    return false;
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream == null) return false;

                // Garante caminho destino.
                Directory.CreateDirectory(Path.GetDirectoryName(targetServicePath)!);

                // The resource is gzip-compressed. File.Create truncates any existing file at the
                // target, so a partly written file can remain if decompression fails midway.
                using var decompressor = new GZipStream(stream, CompressionMode.Decompress);
                using var outFs = File.Create(targetServicePath);
                decompressor.CopyTo(outFs);
                // Flushed before logging so the reported length covers every written byte.
                outFs.Flush();

                HelperClass.Log("Config", $"Binário Headless desacoplado extraído com sucesso para '{targetServicePath}' ({outFs.Length} bytes).");
                return true;
            }
            catch (Exception ex)
            {
                HelperClass.Log("Config", "Aviso ao extrair ZaltaTo_Service.exe embutido: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Mata processos iguais
        /// </summary>
        public static void MataProcessosIguais()
        {
            // Failures are only logged, so the caller continues even when other instances cannot
            // be stopped.
            try
            {
                Platform.PlatformProvider.Current.TerminateSameProcesses();
            }
            catch (Exception erro)
            {
                HelperClass.Log(
                    "Erro Matando Processos",
                    erro.Message
                );
            }
        }

        /// <summary>
        /// Encerra TODOS os processos do Agente (UI, serviço e instaladores/updaters
        /// conhecidos) antes de operações críticas como auto-update — evita deixar
        /// updaters órfãos rodando por horas e bloqueando deploys subsequentes.
        /// <para>
        /// Quando <paramref name="targetExecutablePath"/> é informado,
        /// também mata processos cujo executável em execução seja idêntico a esse
        /// caminho — cobre binários portáteis/de desenvolvimento cujo nome de
        /// processo não está em nenhuma das listas conhecidas, evitando que o
        /// auto-update rotacione o binário dentro de um processo que acabou de
        /// responder INSTALLED mas não terminou de sair.
        /// </para>
        /// </summary>
        public static void EncerrarProcessosZaltaTo(string? targetExecutablePath = null)
        {
            // Each step below swallows its own errors so the later steps still run; the outer
            // catch only logs what escapes them. Order matters: snapshots are released and the
            // service is asked to stop before anything is killed.
            try
            {
                int selfId = Environment.ProcessId;

                // 1) Segurança Absoluta: Realiza Mass Cleanup de todos os VSS Snapshots de
                // backup do agente antes de matar/desinstalar o executável (previne vazamento de shadow copies).
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        VssSnapshotManager.ForceCleanupAllSnapshots();
                    }
                    catch
                    {
                    }
                }

                // 2) Parar serviço Headless elegantemente antes do kill forçado (evita vssadmin orphans)
                try
                {
                    // A graceful stop comes first so the service can finish its own cleanup before
                    // the forced kills.
                    if (Platform.PlatformProvider.Current.IsServiceRunning())
                    {
                        Platform.PlatformProvider.Current.StopService();
                    }
                }
                catch
                {
                }

                // 3) Mata por nome (case-insensitive no Windows)
                var names = new[] { "BriveVo", "ZaltaTo_Service", "BriveVo_Setup", "BriveVoService", "brivevo", "zaltato-service" };
                // Names carry no extension, as GetProcessesByName expects. Both Windows and Linux
                // spellings are listed so one list serves both systems.
                foreach (var name in names)
                {
                    try
                    {
                        var procs = System.Diagnostics.Process.GetProcessesByName(name);
                        foreach (var p in procs)
                        {
                            // Nunca mata o próprio processo
                            if (p.Id == selfId) continue;
                            try
                            {
                                // Kills the whole tree and waits at most 1.5 s per process, so a
                                // stuck process adds a bounded delay instead of blocking the loop.
                                p.Kill(entireProcessTree: true);
                                p.WaitForExit(1500);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // 3) Mata por caminho do executável exato (se informado) — cobre
                //    binários copiados para qualquer diretório (ex.: Downloads,
                //    Desktop) que não batem com nenhum nome da lista acima.
                if (!string.IsNullOrWhiteSpace(targetExecutablePath) && File.Exists(targetExecutablePath))
                {
                    try
                    {
                        // Runs only when a path is given and the file exists. Every process is
                        // scanned, and any process whose MainModule cannot be read is skipped by
                        // the inner catch.
                        var processes = System.Diagnostics.Process.GetProcesses();
                        foreach (var proc in processes)
                        {
                            if (proc.Id == selfId) continue;
                            try
                            {
                                var procPath = proc.MainModule?.FileName;
                                // Paths are compared case-insensitively, matching Windows path
                                // rules.
                                if (string.Equals(procPath, targetExecutablePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    proc.Kill(entireProcessTree: true);
                                    proc.WaitForExit(1500);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // 4) Último recurso no Windows: taskkill /F — pega processos presos
                //    cujo MainModule não é acessível ou que ignoraram o Kill padrão.
                //    Mantém /T para encerrar a árvore toda (filhos do updater, instalador
                //    que tenha ficado pendurado, etc).
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        // Catches whatever the managed kills above could not reach. The wait is
                        // capped at 2 s.
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "taskkill.exe",
                            // The PID filter keeps the calling process out, as in the steps above.
                            Arguments = $"/F /T /FI \"PID ne {selfId}\" /IM BriveVo.exe /IM ZaltaTo_Service.exe",
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        using var tk = System.Diagnostics.Process.Start(psi);
                        tk?.WaitForExit(2000);
                    }
                    catch { }
                }
            }
            catch (Exception erro)
            {
                HelperClass.Log("EncerrarProcessosZaltaTo", erro.Message);
            }
        }

        /// <summary>
        /// Seta o UUID da máquina
        /// </summary>
        public static void SetaUUID()
        {
            try
            {
                // A stored identity always wins, so the UUID stays stable across runs even if
                // hardware reads change. Only this path sets the machine secret, which defaults to
                // empty.
                var existingIdentity = MachineIdentityStore.Load();
                if (existingIdentity != null && !string.IsNullOrWhiteSpace(existingIdentity.MachineUuid))
                {
                    App.Maquina_UUID = existingIdentity.MachineUuid;
                    App.Machine_Secret = existingIdentity.MachineSecret ?? string.Empty;
                    return;
                }

                // Without a stored identity, the platform UUID is used. A generic OEM value is
                // replaced by a UUID computed from hardware factors.
                string uuid = Platform.PlatformProvider.Current.GetMachineUuid();
                if (Platform.HardwareFingerprintProvider.IsGenericOemValue(uuid))
                {
                    // ADR-0009: Genérico OEM. Geramos UUID determinístico único baseado em factors frescos.
                    var factors = Platform.HardwareFingerprintProvider.GetFactors(false);
                    uuid = Platform.HardwareFingerprintProvider.ComputeFallbackDeterministicUuid(factors);
                }

                // An empty result is raised as an exception so it reaches the user-facing log
                // below; App.Maquina_UUID is then left unchanged.
                if (string.IsNullOrEmpty(uuid))
                {
                    throw new Exception("Não tem numero de UUID");
                }

                App.Maquina_UUID = uuid;
            }
            catch (Exception erro)
            {
                HelperClass.Log(
                    "Erro Pegand UUID",
                    erro.Message,
                    "Contate o suporte",
                    "Erro no setup",
                    true,
                    true);
            }
        }

        /// <summary>
        /// Configura a API
        /// </summary>
        public static async Task ConfiguraAPI()
        {
            try
            {
                // Connections are recycled after 15 minutes so a long-lived client picks up DNS
                // changes. Idle connections are dropped after 2 minutes.
                var handler = new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                    KeepAlivePingDelay = TimeSpan.FromSeconds(15),
                    KeepAlivePingTimeout = TimeSpan.FromSeconds(5)
                };

                // The proxy is set only when one is configured; otherwise the handler keeps its
                // default proxy behaviour.
                var proxy = NetworkSettings.Instance.GetWebProxy();
                if (proxy != null)
                {
                    handler.Proxy = proxy;
                    handler.UseProxy = true;
                }

                // The 10-minute timeout applies to every request on this shared client, large
                // transfers included. RequestVersionExact keeps every request on HTTP/1.1.
                App.HttpClientInstance = new HttpClient(handler)
                {
                    BaseAddress = new Uri(Auth.BaseUrl),
                    Timeout = TimeSpan.FromMinutes(10),
                    DefaultRequestVersion = System.Net.HttpVersion.Version11,
                    DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
                };

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // Identity headers are applied once here, so every later request on this client
                // carries them.
                MachineIdentityStore.ApplyHeadersToHttpClient(App.HttpClientInstance);
            }
            catch (Exception erro)
            {
                HelperClass.Log(
                    "Erro Configurando API",
                    erro.Message,
                    "Contate o suporte",
                    "Erro no setup",
                    true,
                    true
                );
            }

            // Runs even when the setup above failed, and its failures are logged separately. The
            // identity bootstrap runs only after the connection test succeeds.
            try
            {
                var response = await App.HttpClientInstance.GetAsync("teste/connection");
                response.EnsureSuccessStatusCode();
                await MachineIdentityStore.EnsureIdentityOrSilentBootstrapAsync();
            }
            catch (Exception erro)
            {
                HelperClass.Log(
                    "Erro Conectando com API",
                    erro.Message,
                    "Contate o suporte",
                    "Erro no setup",
                    true,
                    true
                );
            }
        }

        /// <summary>
        /// Adiciona na inicialização do SO
        /// </summary>
        public static void IniciarComSO()
        {
            // Only Windows registers a startup entry here.
            if (!OperatingSystem.IsWindows()) return;

            try
            {
                // /F replaces any existing task with the same name, so repeated calls do not pile
                // up tasks. The path is wrapped in escaped quotes so paths with spaces survive,
                // and --tray is passed on every logon.
                var agentExePath = Path.Combine(Root, ExeName);
                // Cria a tarefa agendada para iniciar no logon com HIGHEST privileges.
                // Isso evita a problematica do negar UAC (highestAvailable), pois a tarefa roda com os privilegios admin
                // bypassando validações de Prompt interativo.
                var psi = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = $"/create /F /RL HIGHEST /SC ONLOGON /TN \"Lanbevan\\Agente_ZaltaTo\" /TR \"\\\"{agentExePath}\\\" --tray\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Blocks until schtasks exits. With the runas verb, this can include time spent at
                // an elevation prompt.
                Process.Start(psi)?.WaitForExit();
            }
            catch (Exception erro)
            {
                HelperClass.Log(
                    "Adicionar Startup",
                    "Erro: " + erro.Message + ", Inner: " + erro.InnerException?.Message,
                    null,
                    null,
                    true,
                    true);
            }
        }

        /// <summary>
        /// Returns false only when an update was downloaded and the updater started; the caller
        /// should then exit, and the gate stays closed. Returns true when no update is needed and
        /// also when the check fails, and both cases open the gate.
        /// </summary>
        public static async Task<bool> CheckUpdate()
        {
            // Pré-requisito Update-First (ADR-0001 / ADR-0006 §2): enquanto este gate estiver
            // fechado, consumidores (ex.: JobTimerService) devem tratar os dados como stale.
            IsUpdateGateOpen = false;

            // Receives the status that BuscandoUpdate replaced, to be restored when no update is
            // needed. The wait loop below has no retry limit and polls every 5 s until the swap
            // succeeds.
            Tuple<string, string>? StatusAnterior;

            // Update-FIRST Gate (ADR-0001 / ADR-0006 §2): aguarda estado não-bloqueante antes de agir.
            // Se o agente estiver processando um backup, mantém o gate fechado e tenta novamente;
            // somente quando ocioso (ou em estado de mapeamento/enviando) é liberado para prosseguir.
            while (!AgentStateManager.UpdateStatus(StatusTypes.BuscandoUpdate, old => StatusTypes.AcceptableStatesToAct.Contains(old), out StatusAnterior))
                await Task.Delay(TimeSpan.FromSeconds(5));

            try
            {
                var versaoAtual = GetCurrentVersion();

                // The UUID and the local version both go in the path, so App.Maquina_UUID must be
                // set before this call.
                var response = await App.HttpClientInstance.GetAsync($"agente/{App.Maquina_UUID}/update/{versaoAtual}");
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                // A null body makes the ! dereference below throw, which leads to the contingency
                // branch.
                var versaoNuvem = JsonSerializer.Deserialize<Versao>(content, HelperClass.case_insensitive);

                HelperClass.Log("Update", $"Versão local: '{versaoAtual}' | Versão nuvem: '{versaoNuvem!.Numero}' | Atualização necessária: {versaoNuvem.Update}", null, null, true, true);

                if (versaoNuvem.Update)
                {
                    // Download, extração e apply de update.
                    // Update-First Gate (ADR-0001 / ADR-0006 §2): as linhas abaixo só executam
                    // depois de versaoAtual ter sido confirmada contra a API (Update == true).
                    // IsUpdateGateOpen continua fechado durante todo o download — consumidores
                    // aguardando o gate permanecem em back-off e nunca pegam jobs desatualizados.
                    HelperClass.Log("Update", $"Iniciando download da atualização {versaoNuvem.Numero} a partir de {versaoNuvem.Link} (Update-First Gate retido: rotinas de backup bloqueadas)", null, null, true, true);

                    // The status stays at Update for the rest of this process, because this branch
                    // returns without restoring it.
                    AgentStateManager.CurrentStatus = StatusTypes.Update;

                    string tempDir = Path.GetTempPath();
                    string ext = OperatingSystem.IsWindows() ? ".exe" : "";
                    // A fresh GUID per run keeps downloads and leftover files from colliding.
                    string tempFile = Path.Combine(tempDir, $"update_{Guid.NewGuid()}{ext}");
                    Directory.CreateDirectory(Path.GetDirectoryName(tempFile)!);

                    // 1. Download do binário GZip e descompressão
                    using (var webStream = await App.HttpClientInstance.GetStreamAsync(versaoNuvem.Link!))
                    using (var decompressor = new GZipStream(webStream, CompressionMode.Decompress))
                    {
                        // The output file is closed before the script is written, so the updater
                        // can copy it freely.
                        using (var outStream = File.Create(tempFile))
                        {
                            await decompressor.CopyToAsync(outStream);
                        }

                        // 2. Geração do Script de Update em background para substituição imediata e segura do binário
                        string targetBin = Path.Combine(Root, ExeName);

                        if (OperatingSystem.IsWindows())
                        {
                            // Values are embedded as PowerShell single-quoted strings, where a
                            // quote is escaped by doubling it. The script stops the service and
                            // processes, waits up to 15 s for them to exit, and retries the copy
                            // up to 10 times, one second apart. It then re-extracts the service
                            // and relaunches the tray before deleting itself and the download.
                            string scriptPath = Path.Combine(tempDir, $"apply_update_{Guid.NewGuid()}.ps1");
                            string scriptContent = $@"
# Auto-generated updater script (Decoupled BriveVo.exe + Headless ZaltaTo_Service.exe edition — ADR-0008)
param(
    [string]$Target = '{targetBin.Replace("'", "''")}',
    [string]$Temp   = '{tempFile.Replace("'", "''")}'
)

$targetDir = Split-Path -Path $Target
$servicePath = Join-Path -Path $targetDir -ChildPath 'ZaltaTo_Service.exe'

# 0) Stop Windows Service if registered
if (Get-Service -Name 'BriveVoService' -ErrorAction SilentlyContinue) {{
    Stop-Service -Name 'BriveVoService' -Force -ErrorAction SilentlyContinue
}}

# 1) Stop any running instances of BriveVo and ZaltaTo_Service
Get-Process -Name 'BriveVo', 'ZaltaTo_Service' -ErrorAction SilentlyContinue |
    ForEach-Object {{
        Stop-Process -Id $_.Id -Force -ErrorAction SilentlyContinue
    }}

for ($i = 0; $i -lt 15; $i++) {{
    if (-not (Get-Process -Name 'BriveVo', 'ZaltaTo_Service' -ErrorAction SilentlyContinue)) {{ break }}
    Start-Sleep -Seconds 1
}}

# 2) Deploy updated BriveVo.exe
for ($retry = 0; $retry -lt 10; $retry++) {{
    try {{
        Copy-Item -Path $Temp -Destination $Target -Force -ErrorAction Stop
        break
    }} catch {{
        Start-Sleep -Seconds 1
    }}
}}

# 3) Extract decoupled headless ZaltaTo_Service.exe, register service pointing to ZaltaTo_Service.exe, and start service
Start-Process -FilePath $Target -ArgumentList '--extract-service' -Wait -WindowStyle Hidden

# 4) Launch Tray UI via Scheduled Task
if (Get-Service -Name 'BriveVoService' -ErrorAction SilentlyContinue) {{
    schtasks.exe /run /TN ""Lanbevan\Agente_ZaltaTo"" 2>$null
}} else {{
    Start-Process -FilePath $Target -ArgumentList '--tray'
}}

# 5) Cleanup
Remove-Item -Path $Temp -Force -ErrorAction SilentlyContinue
Remove-Item -Path $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue
";
                            File.WriteAllText(scriptPath, scriptContent);

                            // Session 0 has no interactive desktop, so there the script starts
                            // directly without the shell. From a user session it starts through
                            // the shell with runas to request elevation.
                            bool isSystem = Process.GetCurrentProcess().SessionId == 0;
                            var updaterPsi = new ProcessStartInfo
                            {
                                FileName = "powershell.exe",
                                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                                UseShellExecute = !isSystem,
                                CreateNoWindow = isSystem,
                                WindowStyle = ProcessWindowStyle.Hidden
                            };
                            if (!isSystem)
                            {
                                updaterPsi.Verb = "runas";
                            }
                            // Not awaited: the script stops the agent processes itself, so the
                            // method returns right after starting it.
                            Process.Start(updaterPsi);
                        }
                        else
                        {
                            // Single quotes are escaped shell-style, by closing and reopening the
                            // quoted string. With set -e the script stops at the first failing
                            // command. It restarts the brivevo systemd unit only if that unit is
                            // active; otherwise it starts the new binary in the background with
                            // --service.
                            string scriptPath = Path.Combine(tempDir, $"apply_update_{Guid.NewGuid()}.sh");
                            string scriptContent = $@"#!/bin/bash
set -e
TEMP='{tempFile.Replace("'", "'\\''")}'
TARGET='{targetBin.Replace("'", "'\\''")}'

chmod +x ""$TEMP""
cp -f ""$TEMP"" ""$TARGET""
chmod 755 ""$TARGET""

if command -v systemctl &>/dev/null && systemctl is-active --quiet brivevo; then
    systemctl restart brivevo
elif [ -x ""$TARGET"" ]; then
    nohup ""$TARGET"" --service >/dev/null 2>&1 &
fi

rm -f ""$TEMP""
rm -f ""$0""
";
                            File.WriteAllText(scriptPath, scriptContent);
                            var bashPsi = new ProcessStartInfo
                            {
                                FileName = "/bin/bash",
                                Arguments = $"\"{scriptPath}\"",
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            Process.Start(bashPsi);
                        }

                        // O novo binário assume a tarefa. O processo atual encerra imediatamente sem liberar gate.
                        return false; // Indica que o update foi aplicado e o agente encerrará para o rolamento
                    }
                }

                // Reached only when no update is needed; the status in place before the check is
                // restored.
                AgentStateManager.CurrentStatus = StatusAnterior;

                // Update-First Gate liberado: agente atualizado (ou já na versão mais recente)
                // e API contactada com sucesso — liberando consumidores a buscar jobs pela primeira vez.
                IsUpdateGateOpen = true;
                HelperClass.Log("Update", $"Update-First Gate liberado: agente validado na versão '{versaoAtual}'. Busca de jobs de backup autorizada.", null, null, true, false);

                return true;
            }
            catch (Exception erro)
            {
                // Any failure opens the gate here, whether it is a non-success HTTP code, a bad
                // payload, or a download or script error. The status is set to Rodando rather than
                // restored.
                HelperClass.Log("Update", $"Falha ao verificar atualização ({erro.Message}). Liberando gate em modo de contingência.", null, null, true, true);

                // Contingência: falhas de rede/API não devem travar o agente para sempre. Liberamos o gate
                // para permitir que o backup prossiga, mas registramos o erro para auditoria (ADR-0006).
                AgentStateManager.CurrentStatus = StatusTypes.Rodando;
                IsUpdateGateOpen = true;
                return true;
            }
        }

        public static void CopyToRootDirectory(bool overwriteExisting = true)
        {
            // Creates Root if it is missing, then copies the running binary there unless it
            // already runs from that exact path. An existing file is overwritten unless the caller
            // passes false.
            Directory.CreateDirectory(Root);

            string newExePath = Path.Combine(Root, ExeName);
            if (!string.Equals(CurrentPath, newExePath))
            {
                File.Copy(CurrentPath, newExePath, overwriteExisting);
            }
        }
    }
}
