/*
 * Entry point of a command-line agent that dispatches on the first argument. Version and help
 * print and exit at once. A service invocation runs the headless engine, and the other commands
 * run it in the foreground, install or remove the OS service, query status over IPC, write an HTML
 * log report, enroll with a key, or pair interactively. App holds the process-wide state these
 * commands share: a start time, mode flags, an HttpClient and the machine UUID and secret. Each
 * branch of Main returns 0 on success and 1 on a reported failure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriveVo.Classes;
using BriveVo.Classes.Logging;
using BriveVo.Classes.Platform;
using BriveVo.Classes.Service;

namespace BriveVo {
    /// <summary>
    /// Static state shared by the whole process and read or written by the commands in Program;
    /// Main sets IsServiceMode before the headless engine starts.
    /// </summary>
    public class App {
        /// <summary>
        /// Set once during App's static initialization and never changed afterwards, because the
        /// field is readonly.
        /// </summary>
        internal static readonly DateTime StartTime = DateTime.Now;
        /// <summary>
        /// Indica se o agente está rodando em modo serviço (headless) — SessionId 0 / systemd.
        /// </summary>
        public static bool IsServiceMode { get; set; } = false;
        /// <summary>
        /// Indica se o agente está rodando em modo standalone (self-contained single-file).
        /// </summary>
        public static bool IsStandaloneMode { get; set; } = false;

        /// <summary>
        /// Pairing sends relative request URIs such as agente/pareamento/iniciar through this
        /// client, which only resolve if it has a base address. It is null until assigned, so
        /// pairing calls Config.ConfiguraAPI before using it.
        /// </summary>
        internal static HttpClient HttpClientInstance { get; set; }

        #region Dados de Clientes

        /// <summary>
        /// Starts empty. Pairing sends it in the request body, and when the authorization reply
        /// carries a JSON null uuid, pairing saves this value instead.
        /// </summary>
        internal static string Maquina_UUID { get; set; } = "";
        /// <summary>
        /// Starts empty; the pairing flow here passes the received secret straight to
        /// MachineIdentityStore.Save rather than through this property.
        /// </summary>
        internal static string Machine_Secret { get; set; } = "";
        #endregion

        /// <summary>
        /// Ends the process with exit code 0 and never returns to the caller. In service mode this
        /// still raises the ProcessExit handler that Main registers.
        /// </summary>
        internal static void Sair() {
            System.Environment.Exit(0);
        }
    }

    public static class Program {
        /// <summary>
        /// Only args[0] selects the branch, and later arguments matter only to --enroll. The quick
        /// commands and service detection compare a lower-cased copy, while the later branches use
        /// case-insensitive Equals on the raw argument, so both styles accept any casing.
        /// </summary>
        public static async Task<int> Main(string[] args) {
            string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            // Obtenção padronizada do caminho real e executável do processo (suporta .dll, .exe, .app ou single-file)
            string exePath = Environment.ProcessPath ?? Config.CurrentPath;
            // The extension is dropped so the service-name check matches the same binary as .exe,
            // .dll or with no extension. Config.CurrentPath is the fallback when the runtime
            // reports no process path.
            string executableName = System.IO.Path.GetFileNameWithoutExtension(exePath);

            // 1. Comandos de exibição rápida (--version, --help)
            if (args.Length > 0) {
                // Version and help are checked before service detection, so they still print when
                // the binary is named ZaltaTo_Service.
                if (command == "--version" || command == "-v" || command == "/version") {
                    string currentVer = Config.GetCurrentVersion();
                    System.Console.WriteLine($"BriveVo v{currentVer} ({EnvironmentConfig.CurrentEnvironment}) - Lanbevan Data Center");
                    return 0;
                }

                if (command == "--help" || command == "-h" || command == "/help" || command == "/?") {
                    PrintHelp();
                    return 0;
                }
            }

            // 2. Detecta qual binário foi invocado pelo SO (Supervisão de Serviço)
            bool isServiceInvocation = executableName.Equals("ZaltaTo_Service", StringComparison.OrdinalIgnoreCase) ||
                                       command == "--service" || command == "/service" || command == "-service" ||
                                       (OperatingSystem.IsWindows() && System.Diagnostics.Process.GetCurrentProcess().SessionId == 0 && string.IsNullOrEmpty(command));

            // Service mode is chosen when the binary is named ZaltaTo_Service (any arguments), when
            // --service is given, or on Windows in session 0 with no arguments at all. In session
            // 0, an argument such as --status falls through to the normal commands instead.
            if (isServiceInvocation) {
                // Set before logging and hooking events, so anything that checks App.IsServiceMode
                // during startup already sees headless mode.
                App.IsServiceMode = true;
                
                HelperClass.Log(nameof(Program), $"=== ZaltaTo_Service Headless iniciado | Executável: '{exePath}' | Versão: {Config.GetCurrentVersion()} | PID: {Environment.ProcessId} ===");

                // Logs exceptions that reach no handler on any thread, skipping
                // OperationCanceledException so cancellations are not recorded as fatal. The
                // handler only logs and does not keep the process alive.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    if (e.ExceptionObject is OperationCanceledException) return;
                    HelperClass.Log($"{nameof(Program)}Fatal", $"Exceção não tratada no serviço: {e.ExceptionObject}");
                };

                // On exit, backup snapshots are cleaned up first. Any exception from that cleanup
                // is swallowed so the exit log line is still written.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => {
                    try {
                        BriveVo.Backup.VssSnapshotManager.ForceCleanupAllSnapshots();
                    } catch { }
                    HelperClass.Log(nameof(Program), "ProcessExit acionado para ZaltaTo_Service.");
                };

                // Roda o motor headless nativo (systemd ou Windows SCM)
                ZaltaToWindowsService.RunAsService();
                // Reached only after RunAsService returns, so service mode always reports exit
                // code 0.
                return 0;
            }
            else if (args.Length > 0 && (args[0].Equals("--console", StringComparison.OrdinalIgnoreCase) || 
                                         args[0].Equals("/console", StringComparison.OrdinalIgnoreCase) || 
                                         args[0].Equals("-console", StringComparison.OrdinalIgnoreCase) || 
                                         args[0].Equals("--debug", StringComparison.OrdinalIgnoreCase))) {
                // Ctrl+C sets e.Cancel so the runtime does not kill the process; it cancels the
                // token instead, letting RunAsConsoleAsync stop and Main return 0.
                using (var cts = new CancellationTokenSource()) {
                    Console.CancelKeyPress += (s, e) => {
                        e.Cancel = true;
                        cts.Cancel();
                    };
                    await ZaltaToWindowsService.RunAsConsoleAsync(cts.Token);
                    return 0;
                }
            }
            // 3. Comandos de gerenciamento do serviço na plataforma (--install-service / --uninstall-service)
            else if (args.Length > 0 && (args[0].Equals("--install-service", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--install", StringComparison.OrdinalIgnoreCase) || args[0].Equals("-i", StringComparison.OrdinalIgnoreCase))) {
                System.Console.WriteLine($"[ZaltaTo] Instalando serviço no sistema operacional ({Environment.OSVersion})...");
                try {
                    // Passes the resolved executable path to the platform installer. Any exception
                    // becomes a message on stderr and exit code 1.
                    PlatformProvider.Current.InstallService(exePath);
                    System.Console.WriteLine("[ZaltaTo] Serviço instalado e ativado com sucesso!");
                    return 0;
                } catch (Exception ex) {
                    System.Console.Error.WriteLine($"[ZaltaTo] Erro ao instalar serviço: {ex.Message}");
                    return 1;
                }
            }
            else if (args.Length > 0 && (args[0].Equals("--uninstall-service", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase) || args[0].Equals("-u", StringComparison.OrdinalIgnoreCase))) {
                System.Console.WriteLine($"[ZaltaTo] Removendo serviço do sistema operacional ({Environment.OSVersion})...");
                try {
                    // Same pattern as install: success prints a message and returns 0, and any
                    // exception is reported on stderr with exit code 1.
                    PlatformProvider.Current.UninstallService();
                    System.Console.WriteLine("[ZaltaTo] Serviço desinstalado com sucesso!");
                    return 0;
                } catch (Exception ex) {
                    System.Console.Error.WriteLine($"[ZaltaTo] Erro ao desinstalar serviço: {ex.Message}");
                    return 1;
                }
            }
            // 4. Comando de status (--status)
            else if (args.Length > 0 && (args[0].Equals("--status", StringComparison.OrdinalIgnoreCase) || args[0].Equals("-st", StringComparison.OrdinalIgnoreCase))) {
                // The exit code comes from PrintStatusAsync: 0 when the daemon answered over IPC,
                // 1 otherwise.
                return await PrintStatusAsync();
            }
            // 5. Comando de logs HTML (--logs, --html-logs)
            else if (args.Length > 0 && (args[0].Equals("--logs", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--html-logs", StringComparison.OrdinalIgnoreCase) || args[0].Equals("/logs", StringComparison.OrdinalIgnoreCase) || args[0].Equals("-logs", StringComparison.OrdinalIgnoreCase))) {
                // Prints the path returned for the HTML report. Exceptions from report generation
                // are not caught here and leave Main.
                string path = HelperClass.EnsureHtmlLogUpdated();
                System.Console.WriteLine($"[ZaltaTo] Relatório HTML de logs gerado em: {path}");
                return 0;
            }
            // 5.1. Comando de provisionamento direto por chave de instalação (--enroll <chave> [nome])
            else if (args.Length > 0 && (args[0].Equals("--enroll", StringComparison.OrdinalIgnoreCase) || args[0].Equals("/enroll", StringComparison.OrdinalIgnoreCase) || args[0].Equals("-e", StringComparison.OrdinalIgnoreCase))) {
                // Arguments are positional. For example, "--enroll vsf_tok_abc srv01" gives key
                // "vsf_tok_abc" and name "srv01", while "--enroll" alone leaves key null and
                // prints usage with exit code 1 before any network call.
                string key = args.Length > 1 ? args[1] : null;
                string machineName = args.Length > 2 ? args[2] : null;
                
                if (string.IsNullOrWhiteSpace(key)) {
                    System.Console.Error.WriteLine("[ZaltaTo] Uso: brivevo --enroll <vsf_tok_...> [nome_opcional]");
                    return 1;
                }
                
                System.Console.WriteLine($"[ZaltaTo] Provisionando máquina '{Environment.MachineName}' com chave de instalação...");
                var res = await MachineIdentityStore.EnrollWithKeyAsync(key, machineName);
                if (res.Success) {
                    System.Console.WriteLine($"[ZaltaTo] SUCESSO: {res.Message}");
                    // Prints whatever App.Maquina_UUID holds after the enrollment call reports
                    // success.
                    System.Console.WriteLine($"[ZaltaTo] UUID vinculado: {App.Maquina_UUID}");
                    return 0;
                } else {
                    System.Console.Error.WriteLine($"[ZaltaTo] ERRO: {res.Message}");
                    return 1;
                }
            }
            // 6. Comando de execução em modo console interativo com pareamento (--pair)
            else if (args.Length > 0 && (args[0].Equals("--pair", StringComparison.OrdinalIgnoreCase) || args[0].Equals("/pair", StringComparison.OrdinalIgnoreCase))) {
                return await RunConsolePairingAsync();
            }
            else {
                // With no recognized command, Linux runs the agent in the foreground like
                // --console, and other systems only print help. Windows session 0 with no
                // arguments never gets here because it was already treated as a service.
                if (OperatingSystem.IsLinux()) {
                    System.Console.WriteLine("[ZaltaTo] BriveVo Daemon iniciado em modo console (Use --help para opções).");
                    using (var cts = new CancellationTokenSource()) {
                        Console.CancelKeyPress += (s, e) => {
                            e.Cancel = true;
                            cts.Cancel();
                        };
                        await ZaltaToWindowsService.RunAsConsoleAsync(cts.Token);
                        return 0;
                    }
                }
                else {
                    PrintHelp();
                    return 0;
                }
            }
        }

        /// <summary>
        /// Posts this machine's UUID, name, OS, agent version and hardware factors, then shows the
        /// returned code and PIN. It polls the status endpoint with the session token until the
        /// portal authorizes, ends the session or time runs out. On authorization the returned uuid
        /// and secret are stored through MachineIdentityStore.Save, and a failed save returns 1.
        /// Any exception along the way is caught and reported with exit code 1.
        /// </summary>
        static async Task<int> RunConsolePairingAsync() {
            try {
                // The UUID and the API client are prepared first, because the payload reads
                // App.Maquina_UUID and the POST uses App.HttpClientInstance.
                Config.SetaUUID();
                await Config.ConfiguraAPI();

                var factors = HardwareFingerprintProvider.GetFactors();
                string payload = JsonSerializer.Serialize(new {
                    uuid = App.Maquina_UUID,
                    nomeMaquina = Environment.MachineName,
                    sistemaOperacional = factors.OperatingSystemName,
                    versaoAgente = Config.GetCurrentVersion(),
                    biosUuid = factors.BiosUuid,
                    boardOrCpuId = factors.BoardOrCpuId,
                    osMachineId = factors.OsMachineId,
                    systemDiskId = factors.SystemDiskId
                });

                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = await App.HttpClientInstance.PostAsync("agente/pareamento/iniciar", content);
                // A non-success start response throws here and ends in the catch below with exit
                // code 1.
                resp.EnsureSuccessStatusCode();

                string json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetProperty throws if a field is missing, which also ends in the catch. A JSON
                // null becomes an empty string through ??.
                string code = root.GetProperty("codigoPareamento").GetString() ?? "";
                string pin = root.GetProperty("pinConfirmacao").GetString() ?? "";
                string sessionToken = root.GetProperty("sessionToken").GetString() ?? "";

                System.Console.WriteLine("==================================================");
                System.Console.WriteLine("  PAREAMENTO ZERO-TRUST BRIVEVO");
                System.Console.WriteLine("==================================================");
                System.Console.WriteLine("  Hostname:           " + Environment.MachineName);
                System.Console.WriteLine("  Código no Portal:   " + code);
                System.Console.WriteLine("  PIN de Confirmação: " + pin);
                System.Console.WriteLine("--------------------------------------------------");
                System.Console.WriteLine("Acesse o Portal zaltaTo > Infraestrutura > + Conectar Máquina");
                System.Console.WriteLine("Aguardando autorização no portal (expira em 10 minutos)...");

                // Polling
                for (int attempt = 0; attempt < 200; attempt++) {
                    // The delay comes before each request, so the first status check happens about
                    // 3 s after the code is shown.
                    await Task.Delay(3000);
                    using var pollResp = await App.HttpClientInstance.GetAsync($"agente/pareamento/status/{Uri.EscapeDataString(sessionToken)}");
                    // A non-success poll response is ignored and the loop tries again, but it
                    // still uses up one of the 200 attempts.
                    if (pollResp.IsSuccessStatusCode) {
                        string pollStr = await pollResp.Content.ReadAsStringAsync();
                        using var pollDoc = JsonDocument.Parse(pollStr);
                        var pollRoot = pollDoc.RootElement;
                        string status = pollRoot.GetProperty("status").GetString() ?? "";

                        // English and Portuguese status words are both accepted, compared
                        // case-insensitively. Any other status keeps the loop polling.
                        if (status.Equals("Authorized", StringComparison.OrdinalIgnoreCase) || status.Equals("AUTORIZADO", StringComparison.OrdinalIgnoreCase)) {
                            string secret = pollRoot.GetProperty("machineSecret").GetString() ?? "";
                            // The uuid from the server takes priority, and App.Maquina_UUID is
                            // used only when that value is JSON null. A missing uuid or
                            // machineSecret property throws instead.
                            if (!MachineIdentityStore.Save(pollRoot.GetProperty("uuid").GetString() ?? App.Maquina_UUID, secret)) {
                                System.Console.Error.WriteLine("\n[ZaltaTo] Não foi possível salvar o cofre de identidade local.");
                                return 1;
                            }
                            System.Console.WriteLine("\n[ZaltaTo] Máquina pareada e autenticada com sucesso!");
                            return 0;
                        } else if (status.Equals("Expired", StringComparison.OrdinalIgnoreCase) || status.Equals("Blocked", StringComparison.OrdinalIgnoreCase) || status.Equals("EXPIRADO", StringComparison.OrdinalIgnoreCase) || status.Equals("BLOQUEADO", StringComparison.OrdinalIgnoreCase)) {
                            System.Console.Error.WriteLine("\n[ZaltaTo] Sessão encerrada com status: " + status);
                            return 1;
                        }
                    }
                }

                // Reached only when all 200 attempts pass without an authorized, expired or
                // blocked status.
                System.Console.Error.WriteLine("\n[ZaltaTo] Tempo limite de pareamento esgotado.");
                return 1;
            } catch (Exception ex) {
                System.Console.Error.WriteLine("[ZaltaTo] Erro no pareamento: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Asks the running daemon for its status over IPC with a 3000 ms timeout. A null reply
        /// counts as no answer: the OS service state is printed instead and the method returns 1.
        /// The Zero-Trust line is computed locally from MachineIdentityStore rather than taken from
        /// the reply, and any exception is reported with exit code 1.
        /// </summary>
        static async Task<int> PrintStatusAsync() {
            try {
                System.Console.WriteLine("[ZaltaTo] Consultando status do daemon local via IPC...");
                
                var status = await Classes.IPC.IpcClient.QueryStatusOnceAsync(3000);

                if (status == null) {
                    System.Console.WriteLine("[ZaltaTo] Agente não está em execução ou o canal IPC local não respondeu.");
                    System.Console.WriteLine("[ZaltaTo] Status do serviço no SO: " + (PlatformProvider.Current.IsServiceRunning() ? "Ativo" : "Inativo"));
                    return 1;
                }

                System.Console.WriteLine("--------------------------------------------------");
                System.Console.WriteLine($"  Status:       {status.StatusText} ({status.StatusKey})");
                System.Console.WriteLine($"  Ambiente:     {status.Environment}");
                System.Console.WriteLine($"  Versão:       {status.Version}");
                System.Console.WriteLine($"  Machine UUID: {status.MachineUUID}");
                // Checks the local identity store in this process, so this line can differ from
                // the state the daemon itself holds.
                System.Console.WriteLine($"  Zero-Trust:   {(MachineIdentityStore.HasValidIdentity() ? "Ativo (Cofre Local)" : "Pendente")}");
                System.Console.WriteLine($"  Serviço:      {(status.IsServiceRunning ? "Em execução" : "Parado")}");
                System.Console.WriteLine("--------------------------------------------------");
                return 0;
            } catch (Exception ex) {
                System.Console.Error.WriteLine("[ZaltaTo] Falha ao consultar status: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints the command list with the version read from the assembly metadata. The short
        /// aliases Main also accepts, such as -i, -u, -st and -e, are not listed.
        /// </summary>
        static void PrintHelp() {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            System.Console.WriteLine($"BriveVo v{version} — Lanbevan Data Center");
            System.Console.WriteLine("Uso: brivevo [COMANDO]");
            System.Console.WriteLine();
            System.Console.WriteLine("Comandos disponíveis:");
            System.Console.WriteLine("  --enroll <chave>      Provisiona a máquina usando uma Enrollment Key (vsf_tok_...)");
            System.Console.WriteLine("  --pair                Inicia pareamento interativo por código (VS-XXX-XXX + PIN) no terminal");
            System.Console.WriteLine("  --service             Executa o agente em segundo plano (Systemd / Windows Service)");
            System.Console.WriteLine("  --console, --debug    Executa o agente em primeiro plano no terminal interativo");
            System.Console.WriteLine("  --install-service     Instala e inicializa o serviço no sistema operacional");
            System.Console.WriteLine("  --uninstall-service   Para e desinstala o serviço do sistema operacional");
            System.Console.WriteLine("  --status              Consulta e exibe o status operacional do agente");
            System.Console.WriteLine("  --logs                Gera relatório HTML de logs no diretório padrão");
            System.Console.WriteLine("  --version             Exibe informações de versão e ambiente");
            System.Console.WriteLine("  --help                Exibe este menu de ajuda");
        }
    }
}
