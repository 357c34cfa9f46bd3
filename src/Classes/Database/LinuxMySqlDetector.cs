/*
 * Finds MySQL and MariaDB servers on a Linux host in two passes. The first pass gathers candidates
 * from running server processes, systemd units, well-known config files and well-known data
 * directories, in that order. The second pass resolves each candidate to a data directory. A
 * datadir named in its config file comes first, then one from the process arguments, then the
 * first common directory that exists. Each directory becomes at most one instance, so the earliest
 * candidate that reaches it wins. ScanDatabases lists that directory's databases and sums their
 * sizes, and a directory with no databases and no ibdata1 is dropped. Errors at each step are
 * swallowed, so the method returns whatever it could find.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BriveVo.Classes.Logging;

namespace BriveVo.Classes.Database
{
    public static class LinuxMySqlDetector
    {
        /// <summary>
        /// Folder names flagged as IsSystemDb, matched case-insensitively; ScanDatabases sorts
        /// these after user databases.
        /// </summary>
        private static readonly HashSet<string> KnownSystemDbs = new(StringComparer.OrdinalIgnoreCase)
        {
            "mysql", "performance_schema", "information_schema", "sys", "phpmyadmin", "test"
        };

        /// <summary>
        /// Auto-descobre instâncias MySQL/MariaDB ativas ou instaladas no sistema Linux.
        /// </summary>
        public static List<DatabaseInstanceInfo> DetectLinuxMySqlInstances()
        {
            HelperClass.Log(nameof(LinuxMySqlDetector), "Iniciando auto-descoberta de instâncias MySQL/MariaDB no Linux...");
            
            var instances = new List<DatabaseInstanceInfo>();
            // Data directories already turned into an instance, stored with exactly one trailing
            // separator; ordinal comparison keeps case significant.
            var discoveredDataDirs = new HashSet<string>(StringComparer.Ordinal);
            // Hints from the four sources below, kept in collection order; Status, ConfigPath and
            // DataDir are null when a source cannot supply them.
            var candidates = new List<(string Source, string Name, string? Status, string? ConfigPath, string? BinaryPath, string? DataDir)>();

            // 1. Detectar processos em execução no Linux
            try
            {
                var processes = Process.GetProcesses();
                foreach (var p in processes)
                {
                    try
                    {
                        // The lowercased name is compared, so "mysqld", "mariadbd" and "mariadb"
                        // match in any letter case.
                        var pName = p.ProcessName.ToLowerInvariant();
                        if (pName == "mysqld" || pName == "mariadbd" || pName == "mariadb")
                        {
                            // Leitura de cmdline
                            string? cmdLine = null;
                            var cmdlinePath = $"/proc/{p.Id}/cmdline";
                            if (File.Exists(cmdlinePath))
                            {
                                // /proc/<pid>/cmdline separates arguments with NUL bytes; turning
                                // them into spaces lets the regexes below read it as one command
                                // line.
                                cmdLine = File.ReadAllText(cmdlinePath).Replace('\0', ' ');
                            }

                            string? configPath = null;
                            string? dataDir = null;

                            // Extração de parâmetros via Regex dos argumentos do processo
                            if (!string.IsNullOrEmpty(cmdLine))
                            {
                                // Only the "--name=value" form is matched, and each value stops at
                                // the next whitespace.
                                var defaultsMatch = Regex.Match(cmdLine, @"--defaults-file=([^\s]+)");
                                if (defaultsMatch.Success) configPath = defaultsMatch.Groups[1].Value;

                                var datadirMatch = Regex.Match(cmdLine, @"--datadir=([^\s]+)");
                                if (datadirMatch.Success) dataDir = datadirMatch.Groups[1].Value;
                            }

                            // A process of another user may deny its main module; the candidate
                            // stays, without the binary path.
                            string? binaryPath = null;
                            try { binaryPath = p.MainModule?.FileName; } catch { }
                            // The process name keeps its original case as ServiceName, and later
                            // decides between MariaDB and MySQL.
                            candidates.Add(("Process", p.ProcessName, "Running", configPath, binaryPath, dataDir));
                        }
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                // Only a failure to list processes at all lands here; errors for a single process
                // are ignored inside the loop.
                HelperClass.Log(nameof(LinuxMySqlDetector), $"Aviso ao inspecionar processos: {ex.Message}");
            }

            // 2. Verificar Serviços Systemd no Linux
            var serviceNames = new[] { "mysql", "mariadb", "mysqld", "percona" };
            foreach (var svc in serviceNames)
            {
                try
                {
                    // systemctl is-active prints the unit's state; RunCommand returns an empty
                    // string on any failure, so a host without systemctl adds no systemd
                    // candidates.
                    var statusStr = RunCommand("systemctl", $"is-active {svc}").Trim();
                    // Only "active" and "inactive" count; any other output, including an empty
                    // string, adds nothing.
                    if (statusStr == "active" || statusStr == "inactive")
                    {
                        var finalStatus = statusStr == "active" ? "Running" : "Stopped";
                        // A systemd candidate carries only a name and a status, so its data
                        // directory later falls back to the common locations.
                        candidates.Add(("Systemd", svc, finalStatus, null, null, null));
                    }
                }
                catch { }
            }

            // 3. Procurar configurações em caminhos comuns do Linux
            var configFiles = new[]
            {
                "/etc/mysql/my.cnf",
                "/etc/mysql/mysql.conf.d/mysqld.cnf",
                "/etc/mysql/mariadb.conf.d/50-server.cnf",
                "/etc/my.cnf",
                "/etc/my.cnf.d/server.cnf"
            };

            foreach (var cf in configFiles)
            {
                if (File.Exists(cf))
                {
                    // The candidate is named after the file, e.g. "my.cnf" or "50-server.cnf"; its
                    // datadir and port are read in step 5.
                    candidates.Add(("ConfigFile", Path.GetFileName(cf), null, cf, null, null));
                }
            }

            // 4. Caminhos de Data Dirs comuns no Linux
            var commonDataDirs = new[]
            {
                "/var/lib/mysql",
                "/var/lib/mariadb",
                "/opt/lampp/var/mysql"
            };

            foreach (var dd in commonDataDirs)
            {
                if (Directory.Exists(dd))
                {
                    // Each existing directory becomes its own candidate, so an install under
                    // /opt/lampp is still found when /var/lib/mysql has already been taken by an
                    // earlier candidate.
                    candidates.Add(("DataDir", "MySQL Default DataDir", null, null, null, dd));
                }
            }

            // 5. Processar candidatos para deduplicar e extrair detalhes
            foreach (var candidate in candidates)
            {
                string? dataDir = candidate.DataDir;
                int port = 3306;
                // The version is always reported as "8.0"; nothing here reads it from the server.
                string version = "8.0";

                // Se houver arquivo my.cnf, extrair datadir e port dele
                if (!string.IsNullOrEmpty(candidate.ConfigPath) && File.Exists(candidate.ConfigPath))
                {
                    // A datadir from the config file replaces one taken from the process
                    // arguments; the port is used when positive, and ParseConfigFile already
                    // returns 3306 when the file has no port.
                    var configData = ParseConfigFile(candidate.ConfigPath);
                    if (!string.IsNullOrEmpty(configData.DataDir)) dataDir = configData.DataDir;
                    if (configData.Port > 0) port = configData.Port;
                }

                // Se a datadir ainda não for definida, tentar localizar nos caminhos comuns
                if (string.IsNullOrEmpty(dataDir))
                {
                    // The fallback takes the first existing directory in list order, so systemd
                    // and config candidates often land on /var/lib/mysql and are then dropped as
                    // duplicates.
                    foreach (var cd in commonDataDirs)
                    {
                        if (Directory.Exists(cd)) { dataDir = cd; break; }
                    }
                }

                // A candidate whose directory is unknown or no longer exists is skipped silently.
                if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir))
                    continue;

                // TrimEnd removes every trailing separator before one is added back, so
                // "/var/lib/mysql" and "/var/lib/mysql//" both become "/var/lib/mysql/".
                var normalizedDataDir = dataDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Add returns false for a directory already claimed, so the first candidate in
                // collection order keeps it.
                if (!discoveredDataDirs.Add(normalizedDataDir))
                    continue; // já processado

                // Escanear os bancos de dados reais no disco
                var databases = ScanDatabases(normalizedDataDir, out long totalSize);
                // A directory with no database folders is kept only if its root holds ibdata1, the
                // InnoDB system tablespace.
                if (databases.Count == 0 && !File.Exists(Path.Combine(normalizedDataDir, "ibdata1")))
                {
                    continue; // Não é uma instância real de MySQL
                }

                // Config-file and data-directory candidates carry no status and report "Unknown".
                var svcStatus = candidate.Status ?? "Unknown";
                // The engine is judged from the candidate name alone. "mariadbd" or the "mariadb"
                // unit gives MariaDB, while "50-server.cnf" or "MySQL Default DataDir" gives
                // MySQL.
                var engine = candidate.Name.Contains("mariadb", StringComparison.OrdinalIgnoreCase) ? "MariaDB" : "MySQL";

                // InstanceName joins engine and source name, e.g. "MySQL (mysqld)"; the control
                // files are listed by MySqlDetector.GetControlFiles for the same normalised
                // directory.
                var inst = new DatabaseInstanceInfo
                {
                    InstanceName = $"{engine} ({candidate.Name})",
                    ServiceName = candidate.Name,
                    Engine = engine,
                    Version = version,
                    Port = port,
                    ServiceStatus = svcStatus,
                    DataDir = normalizedDataDir,
                    ConfigPath = candidate.ConfigPath ?? "",
                    TotalSizeBytes = totalSize,
                    ControlFiles = MySqlDetector.GetControlFiles(normalizedDataDir),
                    Databases = databases
                };

                instances.Add(inst);
                HelperClass.Log(nameof(LinuxMySqlDetector), $"Instância {engine} detectada com sucesso em '{normalizedDataDir}' ({databases.Count} bancos, {HelperClass.FormatBytes(totalSize)})");
            }

            return instances;
        }

        /// <summary>
        /// Reads datadir and port from an INI-style file line by line, ignoring section headers, so
        /// a match in any section counts and the last matching line wins. If the file cannot be
        /// read, the result is (null, 3306).
        /// </summary>
        private static (string? DataDir, int Port) ParseConfigFile(string configPath)
        {
            string? dataDir = null;
            int port = 3306;

            try
            {
                var lines = File.ReadAllLines(configPath);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Only whole-line comments are skipped; a trailing comment stays part of the
                    // line.
                    if (trimmed.StartsWith("#") || trimmed.StartsWith(";")) continue;

                    // The key must start the trimmed line, so `datadir = "/data/mysql"` yields
                    // /data/mysql after stripping spaces and quotes, while "innodb_datadir = x"
                    // does not match.
                    var dataDirMatch = Regex.Match(trimmed, @"^datadir\s*=\s*(.+)$", RegexOptions.IgnoreCase);
                    if (dataDirMatch.Success) dataDir = dataDirMatch.Groups[1].Value.Trim().Trim('"').Trim('\'');

                    // The whole value must be digits: "port = 3307" gives 3307, "port = 3307 #
                    // custom" is ignored, and a number too large for int fails TryParse and keeps
                    // the earlier port.
                    var portMatch = Regex.Match(trimmed, @"^port\s*=\s*(\d+)$", RegexOptions.IgnoreCase);
                    if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out int p)) port = p;
                }
            }
            catch { }

            return (dataDir, port);
        }

        /// <summary>
        /// Treats each immediate subfolder holding at least one table-related file as a database.
        /// It also adds the root's InnoDB files to the total returned through totalSize.
        /// </summary>
        private static List<DatabaseInfo> ScanDatabases(string dataDir, out long totalSize)
        {
            var dbList = new List<DatabaseInfo>();
            // Set before the try, so the out value is 0 and the list empty when the directory
            // cannot be read.
            totalSize = 0;

            try
            {
                var root = new DirectoryInfo(dataDir);
                var sep = Path.DirectorySeparatorChar;

                // Databases = subdiretórios no datadir que contêm arquivos .ibd, .frm, .myd, .myi, .opt ou .csv
                foreach (var subDir in root.GetDirectories())
                {
                    // An unreadable database folder is skipped and the remaining folders are still
                    // scanned.
                    try
                    {
                        // .opt and .csv files only qualify a folder, so a folder holding just
                        // db.opt counts as a database with zero tables.
                        var dataFiles = subDir.EnumerateFiles()
                            .Where(f => f.Extension.Equals(".ibd", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".frm", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".myd", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".myi", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".opt", StringComparison.OrdinalIgnoreCase) ||
                                        f.Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        if (dataFiles.Count > 0)
                        {
                            // The size sums every file in the folder, not only the filtered data
                            // files.
                            long dbSize = subDir.EnumerateFiles().Sum(f => f.Length);
                            totalSize += dbSize;

                            // Each .ibd, .frm or .myd file counts as one table; .myi, .opt and
                            // .csv files are not counted.
                            int tableCount = dataFiles.Count(f => 
                                f.Extension.Equals(".ibd", StringComparison.OrdinalIgnoreCase) ||
                                f.Extension.Equals(".frm", StringComparison.OrdinalIgnoreCase) ||
                                f.Extension.Equals(".myd", StringComparison.OrdinalIgnoreCase));

                            dbList.Add(new DatabaseInfo
                            {
                                Name = subDir.Name,
                                Path = subDir.FullName.TrimEnd(sep) + sep,
                                SizeBytes = dbSize,
                                TableCount = tableCount,
                                IsSystemDb = KnownSystemDbs.Contains(subDir.Name)
                            });
                        }
                    }
                    catch { }
                }

                // Somar arquivos globais na raiz (ibdata1, ib_logfile, etc)
                foreach (var file in root.EnumerateFiles())
                {
                    try
                    {
                        // Root files whose names start with "ib" (ibdata1, ib_logfile0, ibtmp1),
                        // "undo" or "mysql.ibd" are added to the total; logs, pid files and the
                        // rest are not.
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

            // Sorting descending on !IsSystemDb puts user databases first, then names ascending;
            // e.g. shop, mysql, app, sys becomes app, shop, mysql, sys.
            return dbList
                .OrderByDescending(d => !d.IsSystemDb)
                .ThenBy(d => d.Name)
                .ToList();
        }

        /// <summary>
        /// Starts the program without a shell and returns its standard output, or an empty string
        /// if it cannot start or anything throws.
        /// </summary>
        private static string RunCommand(string fileName, string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return string.Empty;
                // ReadToEnd blocks until the process closes its output. WaitForExit(3000) then
                // waits at most three more seconds, and the text already read is returned either
                // way.
                string res = p.StandardOutput.ReadToEnd();
                p.WaitForExit(3000);
                return res;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
