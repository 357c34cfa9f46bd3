/*
 * Snapshot provider that reads files in place: each path maps to itself and no snapshot is active.
 */
namespace BriveVo.Backup
{
    public class DirectReadSnapshotProvider : ISnapshotProvider
    {
        public bool IsActive => false;

        public string GetSnapshotFilePath(string originalPath)
        {
            return originalPath;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
