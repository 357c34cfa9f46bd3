/*
 * Carries counts from a file enumeration pass, plus deleted paths and moved paths with their block
 * lists.
 */
using System.Collections.Generic;

namespace BriveVo.Backup
{
    public class EnumerationResult
    {
        public int TotalFiles { get; set; }
        public int FilesToProcess { get; set; }
        public int FilesSkipped { get; set; }
        public List<string> DeletedFiles { get; set; } = new();
        public Dictionary<string, List<BackendUploader.BlockInfo>> MovedFiles { get; set; } = new();
    }
}
