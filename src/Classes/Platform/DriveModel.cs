/*
 * Holds a drive's required name, label and path plus its total and free space.
 */
namespace BriveVo.Classes.Platform
{
    public class DriveModel
    {
        public required string Name { get; set; }
        public required string Label { get; set; }
        public required string Path { get; set; }
        public long TotalSize { get; set; }
        public long FreeSpace { get; set; }
    }
}
