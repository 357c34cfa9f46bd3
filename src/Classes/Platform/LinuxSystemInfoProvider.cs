/*
 * Supplies the Linux answers to the ISystemInfoProvider operations: a stable machine identifier,
 * fixed install, log and config directories, a list of mounted volumes, killing of related
 * processes, and control of a systemd unit. Every service call goes through RunBash, which runs a
 * systemctl command via /bin/sh and returns only its standard output, so a failing command does
 * not throw here. InstallService writes the unit file before reloading and enabling it.
 * UninstallService stops and disables the unit before deleting the file and reloading again.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace BriveVo.Classes.Platform
{
    /// <summary>
    /// Implementação multiplataforma que reside no SO Linux.
    /// Utiliza Systemd para gerenciar o serviço, /var/log e /etc/lanbevan para armazenamento conforme FHS.
    /// </summary>
    public class LinuxSystemInfoProvider : ISystemInfoProvider
    {
        /// <summary>
        /// Used both as the systemctl unit name and as one of the process names killed by
        /// TerminateAllZaltaToProcesses, so renaming it changes both.
        /// </summary>
        public const string SystemdServiceName = "brivevo";
        /// <summary>
        /// InstallService writes this file and UninstallService deletes it. Its file name matches
        /// SystemdServiceName, which is the name systemctl uses to find the unit.
        /// </summary>
        public const string SystemdUnitPath = "/etc/systemd/system/brivevo.service";

        /// <summary>
        /// Tries the sources in order and returns the first usable one: the systemd machine-id,
        /// then the D-Bus machine-id, then the motherboard product_uuid, then a file in the config
        /// directory. Each of the first three must have at least 32 characters after trimming,
        /// while the config file accepts any non-blank text. If every source fails, a new GUID in
        /// "N" format (32 hex digits, no dashes) is saved to that file so later calls return the
        /// same value. A failed save is logged, and the unsaved GUID is still returned.
        /// </summary>
        public string GetMachineUuid()
        {
            // 1. /etc/machine-id
            if (File.Exists("/etc/machine-id"))
            {
                // A read error, such as a permission failure, is swallowed so the next source is
                // tried.
                try
                {
                    var id = File.ReadAllText("/etc/machine-id").Trim();
                    if (!string.IsNullOrWhiteSpace(id) && id.Length >= 32) return id;
                }
                catch { }
            }

            // 2. /var/lib/dbus/machine-id
            if (File.Exists("/var/lib/dbus/machine-id"))
            {
                try
                {
                    var id = File.ReadAllText("/var/lib/dbus/machine-id").Trim();
                    if (!string.IsNullOrWhiteSpace(id) && id.Length >= 32) return id;
                }
                catch { }
            }

            // 3. /sys/class/dmi/id/product_uuid (Hardware UUID do Motherboard)
            if (File.Exists("/sys/class/dmi/id/product_uuid"))
            {
                try
                {
                    var id = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
                    if (!string.IsNullOrWhiteSpace(id) && id.Length >= 32) return id;
                }
                catch { }
            }

            // 4. Fallback customizado em /etc/lanbevan/zaltato/machine_id
            var fallbackPath = Path.Combine(GetConfigDirectory(), "machine_id");
            if (File.Exists(fallbackPath))
            {
                try
                {
                    var id = File.ReadAllText(fallbackPath).Trim();
                    if (!string.IsNullOrWhiteSpace(id)) return id;
                }
                catch { }
            }

            var newId = Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(GetConfigDirectory());
                File.WriteAllText(fallbackPath, newId);
            }
            catch (Exception ex)
            {
                HelperClass.Log("LinuxSystemInfo", $"Falha ao persistir machine-id em {fallbackPath}: {ex.Message}");
            }

            return newId;
        }

        public string GetDefaultRootPath() => "/opt/lanbevan/zaltato";

        public string GetLogsDirectory() => "/var/log/lanbevan/zaltato";

        public string GetConfigDirectory() => "/etc/lanbevan/zaltato";

        /// <summary>
        /// Lists ready mounted volumes. A root path already seen is skipped, using ordinal
        /// comparison, and so is any drive whose properties throw. A blank volume label is replaced
        /// by the drive type name, so an unlabelled Fixed mount at /data gets the Name "/data
        /// (Fixed)". If enumeration fails as a whole, the error is logged and the entries gathered
        /// so far are kept.
        /// </summary>
        public IEnumerable<DriveModel> GetDrives()
        {
            var list = new List<DriveModel>();
            var mountPoints = new HashSet<string>(StringComparer.Ordinal);
            
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!drive.IsReady) continue;
                        // HashSet.Add returns false for a path it has already seen, so the first
                        // entry for a mount point wins.
                        if (!mountPoints.Add(drive.RootDirectory.FullName)) continue;

                        var path = drive.RootDirectory.FullName;
                        var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.DriveType.ToString() : drive.VolumeLabel;
                        
                        list.Add(new DriveModel
                        {
                            Name = $"{path} ({label})",
                            Label = label,
                            Path = path,
                            TotalSize = drive.TotalSize,
                            FreeSpace = drive.AvailableFreeSpace
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                HelperClass.Log("LinuxSystemInfo", $"Erro ao enumerar pontos de montagem: {ex.Message}");
            }

            // Garante que a raiz principal / esteja sempre disponível
            if (!list.Any(d => d.Path == "/"))
            {
                // The placeholder root goes first, with zero sizes because no size was read for
                // it, so callers always get at least one entry.
                list.Insert(0, new DriveModel
                {
                    Name = "/ (Raiz do Sistema)",
                    Label = "Root",
                    Path = "/",
                    TotalSize = 0,
                    FreeSpace = 0
                });
            }

            return list;
        }

        /// <summary>
        /// Kills every other process with this process's name, whatever its user or session, and
        /// ignores per-process kill failures. Unlike TerminateAllZaltaToProcesses, it does not wait
        /// for them to exit.
        /// </summary>
        public void TerminateSameProcesses()
        {
            try
            {
                int currentPid = Environment.ProcessId;
                string name = Process.GetCurrentProcess().ProcessName;
                foreach (var p in Process.GetProcessesByName(name).Where(p => p.Id != currentPid))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch (Exception ex)
            {
                HelperClass.Log("LinuxSystemInfo", $"Erro matando processos duplicados: {ex.Message}");
            }
        }

        /// <summary>
        /// Kills other processes matching any of the four names and waits up to one second after
        /// each kill. The current process is skipped by its PID. A failure for one name or one
        /// process does not stop the rest.
        /// </summary>
        public void TerminateAllZaltaToProcesses(string? targetExecutablePath = null)
        {
            try
            {
                // O caminho do executável alvo não é usado no Linux; encerra todas as variantes conhecidas do processo.
                int currentPid = Environment.ProcessId;
                string[] names = new[] { SystemdServiceName, "zaltato-service", "BriveVo", "ZaltaTo_Service" };

                foreach (var procName in names)
                {
                    try
                    {
                        foreach (var p in Process.GetProcessesByName(procName))
                        {
                            if (p.Id != currentPid)
                            {
                                try
                                {
                                    p.Kill();
                                    p.WaitForExit(1000);
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                HelperClass.Log("LinuxSystemInfo", $"Erro encerrando processos ZaltaTo: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the directories, writes a unit that runs exePath with --service, then reloads
        /// systemd and enables and starts the unit. Exceptions are logged and rethrown, so callers
        /// see install failures, unlike in UninstallService.
        /// </summary>
        public void InstallService(string exePath)
        {
            HelperClass.Log("LinuxService", "Iniciando instalação da unit systemd 'brivevo'...");
            try
            {
                // Garante diretórios de log e configuração
                Directory.CreateDirectory("/etc/systemd/system");
                Directory.CreateDirectory(GetLogsDirectory());
                Directory.CreateDirectory(GetConfigDirectory());

                // Type=notify makes systemd treat the service as started only after the process
                // reports readiness. Restart=always with RestartSec=10 restarts the service ten
                // seconds after any exit. WorkingDirectory falls back to the default root when
                // exePath has no directory part.
                string unitContent = $@"[Unit]
Description=BriveVo Backup Service (Lanbevan Data Center)
After=network.target network-online.target
Wants=network-online.target

[Service]
Type=notify
ExecStart=""{exePath}"" --service
Restart=always
RestartSec=10
TimeoutStopSec=30
KillMode=mixed
LimitNOFILE=65536
WorkingDirectory={Path.GetDirectoryName(exePath) ?? GetDefaultRootPath()}

# Segurança e Isolamento
ProtectSystem=full
ProtectHome=read-only
PrivateTmp=true

[Install]
WantedBy=multi-user.target
";
                File.WriteAllText(SystemdUnitPath, unitContent);
                
                // Recarrega systemd e ativa serviço
                RunBash("systemctl daemon-reload");
                // This runs after daemon-reload so systemd already knows the new unit file. The
                // --now flag both enables the unit at boot and starts it immediately.
                RunBash("systemctl enable --now " + SystemdServiceName);
                
                HelperClass.Log("LinuxService", $"Unit systemd '{SystemdServiceName}' instalada e ativada com sucesso.");
            }
            catch (Exception ex)
            {
                HelperClass.Log("LinuxService", $"Falha ao instalar unit systemd: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Stops and disables the unit before deleting its file, then reloads systemd so it drops
        /// the removed unit. Errors are logged and not rethrown.
        /// </summary>
        public void UninstallService()
        {
            HelperClass.Log("LinuxService", $"Desinstalando unit systemd '{SystemdServiceName}'...");
            try
            {
                RunBash("systemctl stop " + SystemdServiceName);
                RunBash("systemctl disable " + SystemdServiceName);
                
                if (File.Exists(SystemdUnitPath))
                {
                    File.Delete(SystemdUnitPath);
                }
                
                RunBash("systemctl daemon-reload");
                HelperClass.Log("LinuxService", $"Unit systemd '{SystemdServiceName}' desinstalada com sucesso.");
            }
            catch (Exception ex)
            {
                HelperClass.Log("LinuxService", $"Falha ao desinstalar unit systemd: {ex.Message}");
            }
        }

        /// <summary>
        /// The systemctl is-active command prints the unit state, and only "active" counts as
        /// running. States such as "activating" or "failed", empty output, and any exception all
        /// give false.
        /// </summary>
        public bool IsServiceRunning()
        {
            try
            {
                string output = RunBash($"systemctl is-active {SystemdServiceName}").Trim();
                return string.Equals(output, "active", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The command's output and exit status are ignored, here and in StopService.
        /// </summary>
        public void StartService()
        {
            RunBash("systemctl start " + SystemdServiceName);
        }

        public void StopService()
        {
            RunBash("systemctl stop " + SystemdServiceName);
        }

        /// <summary>
        /// Runs the command through /bin/sh -c and backslash-escapes embedded double quotes so the
        /// command stays one quoted argument. It reads all standard output, then waits up to five
        /// seconds for the process to exit, and returns the output. It returns an empty string if
        /// no process was started, and the exit code is never examined.
        /// </summary>
        private static string RunBash(string command)
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/sh",
                Arguments = $"-c \"{command.Replace("\"", "\\\"")}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (proc == null) return string.Empty;
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);
            return output;
        }
    }
}
