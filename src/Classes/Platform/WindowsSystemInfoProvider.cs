/*
 * Supplies the Windows counterpart of the Linux provider. Identifiers come from WMI or the
 * registry, directories sit under Program Files and the common application data folder, and
 * process and service operations are handed to Config and ServiceManager. Unlike the Linux
 * version, drive listing neither removes duplicates nor adds a root entry, and killing duplicate
 * processes is limited to the current session.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using BriveVo.Classes.Service;

namespace BriveVo.Classes.Platform
{
    /// <summary>
    /// Implementação de sistema de arquivos no Windows que delega para as APIs nativas existentes.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsSystemInfoProvider : ISystemInfoProvider
    {
        /// <summary>
        /// Prefers the hardware UUID from WMI's Win32_ComputerSystemProduct, then the registry
        /// MachineGuid, then machine_id.txt in the config directory. As a last step it saves and
        /// returns a new GUID in the default dashed format. A WMI failure is logged, while registry
        /// and save failures are ignored.
        /// </summary>
        public string GetMachineUuid()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    if (obj["UUID"] != null)
                    {
                        var uuid = obj["UUID"].ToString();
                        if (!string.IsNullOrWhiteSpace(uuid)) return uuid;
                    }
                }
            }
            catch (Exception ex)
            {
                HelperClass.Log("WindowsSystemInfo", $"Falha ao obter UUID via WMI: {ex.Message}");
            }

            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(machineGuid)) return machineGuid;
            }
            catch { }

            var fallbackPath = Path.Combine(GetConfigDirectory(), "machine_id.txt");
            // This read is outside any try block, so an I/O or permission error here goes to the
            // caller instead of falling through to a new GUID.
            if (File.Exists(fallbackPath))
            {
                var id = File.ReadAllText(fallbackPath).Trim();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }

            var newId = Guid.NewGuid().ToString();
            try
            {
                Directory.CreateDirectory(GetConfigDirectory());
                File.WriteAllText(fallbackPath, newId);
            }
            catch { }
            return newId;
        }

        public string GetDefaultRootPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lanbevan\\ZaltaTo");

        /// <summary>
        /// CommonApplicationData is usually C:\ProgramData, so logs and config are shared by all
        /// users rather than kept per profile.
        /// </summary>
        public string GetLogsDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanbevan\\ZaltaTo\\Logs");

        public string GetConfigDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanbevan\\ZaltaTo\\Config");

        /// <summary>
        /// Lists each ready drive and skips any whose properties throw. A blank label becomes
        /// "Disco Local", and the trailing backslash is dropped only in Name. So an unlabelled
        /// drive C:\ gets the Name "Disco Local (C:)" and the Path "C:\".
        /// </summary>
        public IEnumerable<DriveModel> GetDrives()
        {
            var list = new List<DriveModel>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    var name = d.Name;
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Disco Local" : d.VolumeLabel;
                    list.Add(new DriveModel
                    {
                        Name = $"{label} ({name.TrimEnd('\\')})",
                        Label = label,
                        Path = name,
                        TotalSize = d.TotalSize,
                        FreeSpace = d.AvailableFreeSpace
                    });
                }
                catch { }
            }
            return list;
        }

        public void TerminateSameProcesses()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                int currentSessionId = current.SessionId;

                // Matching on SessionId limits the kill to copies in this session and leaves
                // same-named processes in other sessions running.
                foreach (var p in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != Environment.ProcessId && p.SessionId == currentSessionId))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch (Exception ex)
            {
                HelperClass.Log("WindowsSystemInfo", $"Erro matando processos duplicados: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the Linux version, this passes the target path on to
        /// Config.EncerrarProcessosZaltaTo rather than ignoring it.
        /// </summary>
        public void TerminateAllZaltaToProcesses(string? targetExecutablePath = null)
        {
            Config.EncerrarProcessosZaltaTo(targetExecutablePath);
        }

        public void InstallService(string exePath)
        {
            ServiceManager.InstallService(exePath);
        }

        public void UninstallService()
        {
            ServiceManager.UninstallService();
        }

        public bool IsServiceRunning()
        {
            return ServiceManager.IsServiceRunning();
        }

        public void StartService()
        {
            ServiceManager.StartService(25);
        }

        public void StopService()
        {
            ServiceManager.StopService(35);
        }
    }
}
