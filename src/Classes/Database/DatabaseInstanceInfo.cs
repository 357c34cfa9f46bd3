/*
 * Describes one detected MySQL or MariaDB server: service name, engine, version, port, status,
 * config file and data directory, with the total size and the databases scanned there. The Linux
 * detector sets every property, so the defaults here apply only when a caller leaves a property
 * unset.
 */
using System.Collections.Generic;

namespace BriveVo.Classes.Database
{
    public class DatabaseInstanceInfo
    {
        public string InstanceName { get; set; } = "";
        public string ServiceName { get; set; } = "";
        public string Engine { get; set; } = "MySQL";
        public string Version { get; set; } = "";
        public int Port { get; set; } = 3306;
        public string ServiceStatus { get; set; } = "Running";
        public string ConfigPath { get; set; } = "";
        public string DataDir { get; set; } = "";
        public long TotalSizeBytes { get; set; }
        public List<string> ControlFiles { get; set; } = [];
        public List<DatabaseInfo> Databases { get; set; } = [];
    }
}
