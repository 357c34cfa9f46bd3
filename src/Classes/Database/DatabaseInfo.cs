/*
 * Holds one database folder found in a data directory: its path, on-disk size, table count and
 * system flag.
 */
namespace BriveVo.Classes.Database
{
    public class DatabaseInfo
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public int TableCount { get; set; }
        public bool IsSystemDb { get; set; }
    }
}
