/*
 * Finds local MySQL and MariaDB server instances and the engine files a consistent backup of them
 * needs. On Linux the search is handed to LinuxMySqlDetector. On Windows, candidates come from
 * service registry keys whose names mention mysql, mariadb or percona; they take their live status
 * from the service manager and are joined by config files found under fixed install folders. Each
 * distinct config file is then read for its data directory, port and version, and that directory
 * is scanned for databases and control files, with a shared data directory reported once.
 * EnsureMySqlSystemFilesIncluded uses the same control-file rules to widen a set of backup paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BriveVo.Classes;

namespace BriveVo.Classes.Database
{
    public static class MySqlDetector
    {
        /// <summary>
        /// Detecta instâncias do MySQL/MariaDB ativas via auto-descoberta.
        /// Suporta Linux e Windows (Registro + Serviços + INI).
        /// </summary>
        public static List<DatabaseInstanceInfo> DetectMySqlInstances()
        {
            if (OperatingSystem.IsLinux())
            {
                return LinuxMySqlDetector.DetectLinuxMySqlInstances();
            }
            else if (OperatingSystem.IsWindows())
            {
                return DetectWindowsMySqlInstances();
            }

            // Platforms other than Linux and Windows get an empty list.
            return new List<DatabaseInstanceInfo>();
        }

        [SupportedOSPlatform("windows")]
        private static List<DatabaseInstanceInfo> DetectWindowsMySqlInstances()
        {
            HelperClass.Log("MySqlDetector", "Iniciando auto-descoberta de instâncias MySQL/MariaDB no Windows...");
            List<DatabaseInstanceInfo> instances = new();
            // Holds data directories already reported, compared case-insensitively, so two configs
            // that point at one data directory produce a single instance.
            HashSet<string> seenPath = new(StringComparer.OrdinalIgnoreCase);

            // 1. Candidatos via Registro e Serviços (rápido)
            var candidates = new List<(string type, string name, string status, string configPath, string imagePath)>();
            try
            {
                // Every registered service has a key under this path, so scanning key names finds
                // installed services whether or not they are running.
                using var servicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                if (servicesKey != null)
                {
                    foreach (var subKeyName in servicesKey.GetSubKeyNames())
                    {
                        if (subKeyName.Contains("mysql", StringComparison.OrdinalIgnoreCase) ||
                            subKeyName.Contains("mariadb", StringComparison.OrdinalIgnoreCase) ||
                            subKeyName.Contains("percona", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                using var subKey = servicesKey.OpenSubKey(subKeyName);
                                if (subKey == null) continue;

                                var imagePath = subKey.GetValue("ImagePath")?.ToString();
                                // Falls back to the key name when there is no DisplayName. This
                                // name is later matched against the service list and also decides
                                // the engine.
                                var displayName = subKey.GetValue("DisplayName")?.ToString() ?? subKeyName;

                                string? configPath = null;
                                if (!string.IsNullOrEmpty(imagePath))
                                {
                                    // Captures the config path after --defaults-file= up to the
                                    // closing quote of the value or of the whole argument, or,
                                    // without quotes, up to the next space, where the following
                                    // argument (the service name) starts.
                                    var match = Regex.Match(imagePath, @"([""']?)--defaults-file=([""']?)(.+?)\2\1(?:\s|$)", RegexOptions.IgnoreCase);
                                    if (match.Success)
                                    {
                                        configPath = match.Groups[3].Value.Trim();
                                    }
                                }

                                // Status is left null here and filled by the next step when a
                                // matching service is found.
                                candidates.Add(("Service", displayName, null, configPath, imagePath));
                            }
                            catch { continue; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HelperClass.Log("MySqlDetector", $"Aviso ao inspecionar registro de serviços: {ex.Message}");
            }

            // Captura status real dos serviços registrados
            try
            {
                // If the service list cannot be read, every status stays null and the process
                // check below decides instead.
                var services = ServiceController.GetServices();
                for (int i = 0; i < candidates.Count; i++)
                {
                    var cand = candidates[i];
                    // The candidate name may be either a display name or a key name, so both
                    // fields of each service are compared.
                    var svc = services.FirstOrDefault(s => s.ServiceName.Equals(cand.name, StringComparison.OrdinalIgnoreCase) || s.DisplayName.Equals(cand.name, StringComparison.OrdinalIgnoreCase));
                    if (svc != null)
                    {
                        candidates[i] = (cand.type, cand.name, svc.Status.ToString(), cand.configPath, cand.imagePath);
                    }
                }
            }
            catch { }

            // 2. Candidatos via Caminhos Comuns
            var commonPaths = new List<string>
            {
                @"C:\ProgramData\MySQL",
                @"C:\Program Files\MySQL",
                @"C:\Program Files (x86)\MySQL",
                @"C:\xampp\mysql\bin\my.ini",
                @"C:\xampp\mysql\data\my.ini",
                @"C:\wamp64\bin\mysql",
                @"C:\wamp\bin\mysql",
                @"C:\laragon\bin\mysql",
                @"C:\MariaDB"
            };

            // Entries ending in .ini are checked as files. The other entries are folders searched
            // recursively for my.ini and my.cnf. A missing path adds nothing, and an access error
            // skips only that path.
            foreach (var path in commonPaths)
            {
                try
                {
                    if (path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    {
                        candidates.Add(("CommonPath", "MySQL Local", null, path, null));
                    }
                    else if (Directory.Exists(path))
                    {
                        var confs = Directory.GetFiles(path, "my.ini", SearchOption.AllDirectories)
                                             .Concat(Directory.GetFiles(path, "my.cnf", SearchOption.AllDirectories));
                        foreach (var conf in confs)
                        {
                            // Labels the candidate with the config's parent folder, so
                            // ...\data\my.ini becomes "MySQL (data)".
                            var parentDir = Path.GetFileName(Path.GetDirectoryName(conf)) ?? "MySQL";
                            candidates.Add(("CommonPath", $"MySQL ({parentDir})", null, conf, null));
                        }
                    }
                }
                catch { }
            }

            // 3. Captura processos rodando no sistema
            bool globalMysqlRunning = false;
            try
            {
                // One flag covers the whole machine, not a single instance; it is used only as a
                // fallback status.
                globalMysqlRunning = Process.GetProcessesByName("mysqld").Any()
                                  || Process.GetProcessesByName("mariadbd").Any()
                                  || Process.GetProcessesByName("mysqld-nt").Any();
            }
            catch { }

            // 4. Consolidar candidatos e ler arquivos INI
            var processedIni = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cand in candidates)
            {
                if (string.IsNullOrEmpty(cand.configPath) || !File.Exists(cand.configPath)) continue;

                var fullIni = Path.GetFullPath(cand.configPath);
                // A config reached through both a service and a common path is read once. Service
                // candidates were added first, so their name and status win.
                if (!processedIni.Add(fullIni)) continue;

                try
                {
                    var content = File.ReadAllText(fullIni);
                    var dataDir = ExtractDataDir(content, fullIni);
                    // A config without a datadir line, or one that points at a missing folder,
                    // yields no instance.
                    if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir)) continue;

                    // Trimming the trailing backslash makes C:\data\ and C:\data compare equal in
                    // seenPath.
                    var normalizedDataDir = Path.GetFullPath(dataDir).TrimEnd('\\');
                    if (!seenPath.Add(normalizedDataDir)) continue;

                    var port = ExtractPort(content);
                    var version = ExtractVersion(content, cand.imagePath);

                    var databases = ScanDatabases(normalizedDataDir, out var totalSize);
                    var controlFiles = GetControlFiles(normalizedDataDir);

                    // A known service status wins; otherwise the status is "Running" when any
                    // server process exists and "Available" when none does.
                    var status = cand.status ?? (globalMysqlRunning ? "Running" : "Available");

                    var instance = new DatabaseInstanceInfo
                    {
                        Engine = cand.name.Contains("mariadb", StringComparison.OrdinalIgnoreCase) ? "MariaDB" : "MySQL",
                        InstanceName = cand.name,
                        ServiceName = cand.name,
                        ServiceStatus = status,
                        Version = version,
                        Port = port,
                        ConfigPath = fullIni,
                        DataDir = normalizedDataDir,
                        TotalSizeBytes = totalSize,
                        ControlFiles = controlFiles,
                        Databases = databases
                    };

                    instances.Add(instance);
                    HelperClass.Log("MySqlDetector", $"[Descoberta] Instância '{instance.InstanceName}' detectada em '{normalizedDataDir}' ({databases.Count} bancos encontrados, total {totalSize / (1024.0 * 1024):N1} MB).");
                }
                catch (Exception ex)
                {
                    HelperClass.Log("MySqlDetector", $"Erro ao processar configuração '{fullIni}': {ex.Message}");
                }
            }

            HelperClass.Log("MySqlDetector", $"Varredura concluída. Total de instâncias MySQL encontradas: {instances.Count}");
            return instances;
        }

        /// <summary>
        /// Enriquece a lista de caminhos de inclusão estática do MySQL/MariaDB,
        /// descobrindo e inserindo automaticamente todos os arquivos de controle do motor
        /// (ibdata1, redo logs, undo logs) para garantir um backup consistente e íntegro.
        /// </summary>
        public static List<string> EnsureMySqlSystemFilesIncluded(IEnumerable<string> inputPaths)
        {
            // The set starts with every input path, so the result always keeps them, with paths
            // that differ only in case merged. The output order follows the set, not the input.
            var set = new HashSet<string>(inputPaths, StringComparer.OrdinalIgnoreCase);
            var list = inputPaths.ToList();

            foreach (var p in list)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    // Trimming trailing separators lets the existence checks and the parent lookup
                    // see the folder itself.
                    string normalized = p.TrimEnd('\\', '/');
                    string? parentDir = null;

                    if (Directory.Exists(normalized))
                        parentDir = normalized;
                    else if (File.Exists(normalized))
                        parentDir = Path.GetDirectoryName(normalized);

                    if (string.IsNullOrEmpty(parentDir)) continue;

                    var dirInfo = new DirectoryInfo(parentDir);
                    DirectoryInfo? instanceDataDir = null;

                    // Se a pasta selecionada é a pasta do banco de dados (ex: .../mysql) ou arquivos (ibdata1)
                    // listamos a pasta de dados da instância.
                    if (dirInfo.Parent != null && ContainsMySqlControlFiles(dirInfo.Parent.FullName))
                    {
                        instanceDataDir = dirInfo.Parent;
                    }
                    else if (ContainsMySqlControlFiles(dirInfo.FullName))
                    {
                        instanceDataDir = dirInfo;
                    }

                    if (instanceDataDir != null && instanceDataDir.Exists)
                    {
                        // The resolved data directory's control files are added; entries already
                        // present are ignored by the set.
                        foreach (var sysFile in GetControlFiles(instanceDataDir.FullName))
                        {
                            set.Add(sysFile);
                        }
                    }
                }
                catch { }
            }

            return set.ToList();
        }

        /// <summary>
        /// Any one marker is enough: ibdata1, mysql.ibd, aria_log_control, my.ini, or a mysql
        /// subfolder. An error while checking counts as false.
        /// </summary>
        public static bool ContainsMySqlControlFiles(string dirPath)
        {
            try
            {
                return File.Exists(Path.Combine(dirPath, "ibdata1")) ||
                       File.Exists(Path.Combine(dirPath, "mysql.ibd")) ||
                       File.Exists(Path.Combine(dirPath, "aria_log_control")) ||
                       File.Exists(Path.Combine(dirPath, "my.ini")) ||
                       Directory.Exists(Path.Combine(dirPath, "mysql"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns only the entries that exist, in the fixed order below. The mysql and
        /// #innodb_redo folders are added as paths ending in exactly one separator, and the other
        /// names as file paths. A missing data directory gives an empty list.
        /// </summary>
        public static List<string> GetControlFiles(string dataDir)
        {
            var files = new List<string>();
            if (!Directory.Exists(dataDir)) return files;

            var essentialFiles = new[] {
                "ibdata1", "ib_logfile0", "ib_logfile1", "mysql.ibd",
                "undo_001", "undo_002", "#ib_16384_0.dblwr", "#ib_16384_1.dblwr",
                "aria_log_control", "aria_log.00000001", "auto.cnf", "my.ini"
            };

            foreach (var f in essentialFiles)
            {
                var path = Path.Combine(dataDir, f);
                if (File.Exists(path))
                    files.Add(path);
            }

            var mysqlSysDir = Path.Combine(dataDir, "mysql");
            if (Directory.Exists(mysqlSysDir))
                files.Add(mysqlSysDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);

            var innodbRedoDir = Path.Combine(dataDir, "#innodb_redo");
            if (Directory.Exists(innodbRedoDir))
                files.Add(innodbRedoDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);

            return files;
        }

        /// <summary>
        /// Takes the first datadir line anywhere in the file, without regard to sections.
        /// Surrounding quotes are dropped and forward slashes become backslashes. A relative value
        /// is resolved against the config folder: datadir=../data in C:\db\my.ini gives
        /// C:\db\..\data, which the caller's GetFullPath turns into C:\data.
        /// </summary>
        private static string? ExtractDataDir(string content, string configPath)
        {
            var match = Regex.Match(content, @"^\s*datadir\s*=\s*[""']?([^""'\r\n]+)[""']?", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!match.Success) return null;

            var dataDir = match.Groups[1].Value.Trim().Replace('/', '\\');
            if (Path.IsPathRooted(dataDir)) return dataDir;

            var configDir = Path.GetDirectoryName(configPath) ?? "";
            return Path.Combine(configDir, dataDir);
        }

        /// <summary>
        /// Takes the first port line. When the line is missing or its digits do not fit an int, the
        /// method returns 3306, MySQL's default port.
        /// </summary>
        private static int ExtractPort(string content)
        {
            var match = Regex.Match(content, @"^\s*port\s*=\s*(\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out int port))
                return port;
            return 3306;
        }

        /// <summary>
        /// Tries, in order: "MySQL Server x.y[.z]" text in the config, then "MariaDB x.y[.z]", then
        /// the product version of the executable named in ImagePath, and finally "8.0".
        /// </summary>
        private static string ExtractVersion(string content, string? binPath)
        {
            var match = Regex.Match(content, @"MySQL Server (\d+\.\d+(\.\d+)?)", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;

            var matchMaria = Regex.Match(content, @"MariaDB (\d+\.\d+(\.\d+)?)", RegexOptions.IgnoreCase);
            if (matchMaria.Success) return matchMaria.Groups[1].Value;

            if (!string.IsNullOrEmpty(binPath))
            {
                try
                {
                    // Example: "C:\db\bin\mysqld.exe" --defaults-file=... loses its outer quotes
                    // and is cut right after the first ".exe", which leaves C:\db\bin\mysqld.exe.
                    var exePath = binPath.Trim().Trim('"');
                    var exeIndex = exePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIndex > 0)
                    {
                        exePath = exePath.Substring(0, exeIndex + 4);
                        if (File.Exists(exePath))
                        {
                            var info = FileVersionInfo.GetVersionInfo(exePath);
                            if (!string.IsNullOrEmpty(info.ProductVersion)) return info.ProductVersion;
                        }
                    }
                }
                catch { }
            }

            return "8.0";
        }

        /// <summary>
        /// Names in this set mark a database as IsSystemDb; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> KnownSystemDbs = new(StringComparer.OrdinalIgnoreCase)
        {
            "mysql", "performance_schema", "information_schema", "sys", "phpmyadmin", "test"
        };

        /// <summary>
        /// Each subfolder holding at least one .ibd, .frm, .myd, .myi, .opt or .csv file counts as
        /// a database. Files in the root whose names start with ib, undo or mysql.ibd add to the
        /// total without belonging to any database. An unreadable folder is skipped, and an outer
        /// error returns whatever was gathered so far.
        /// </summary>
        private static List<DatabaseInfo> ScanDatabases(string dataDir, out long totalSize)
        {
            var databases = new List<DatabaseInfo>();
            totalSize = 0;

            try
            {
                var dirInfo = new DirectoryInfo(dataDir);
                var directories = dirInfo.GetDirectories();
                foreach (var dir in directories)
                {
                    try
                    {
                        var dataFiles = dir.EnumerateFiles()
                            .Where(f => f.Extension.Equals(".ibd", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".frm", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".myd", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".myi", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".opt", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        if (dataFiles.Count > 0)
                        {
                            // The size sums every file in the folder, not only the data files
                            // matched above.
                            long size = dir.EnumerateFiles().Sum(f => f.Length);
                            totalSize += size;

                            // The table count counts .ibd, .frm and .myd files; .myi, .opt and
                            // .csv files are left out.
                            int tableCount = dataFiles.Count(f =>
                                f.Extension.Equals(".ibd", StringComparison.OrdinalIgnoreCase) ||
                                f.Extension.Equals(".frm", StringComparison.OrdinalIgnoreCase) ||
                                f.Extension.Equals(".myd", StringComparison.OrdinalIgnoreCase));

                            databases.Add(new DatabaseInfo
                            {
                                Name = dir.Name,
                                Path = dir.FullName.TrimEnd('\\') + "\\",
                                SizeBytes = size,
                                TableCount = tableCount,
                                IsSystemDb = KnownSystemDbs.Contains(dir.Name)
                            });
                        }
                    }
                    catch { }
                }

                foreach (var file in dirInfo.EnumerateFiles())
                {
                    try
                    {
                        if (file.Name.StartsWith("ib", StringComparison.OrdinalIgnoreCase) ||
                            file.Name.StartsWith("undo", StringComparison.OrdinalIgnoreCase) ||
                            file.Name.StartsWith("mysql.ibd", StringComparison.OrdinalIgnoreCase))
                        {
                            totalSize += file.Length;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Ordering by !IsSystemDb descending puts user databases (true) before system ones,
            // and each group is sorted by name.
            return databases.OrderByDescending(d => !d.IsSystemDb).ThenBy(d => d.Name).ToList();
        }
    }
}
