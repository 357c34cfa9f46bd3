using System.Runtime.InteropServices;

namespace BriveVo.Classes.Platform
{
    /// <summary>
    /// File identity as device and inode in hex. An empty string means stat failed.
    /// </summary>
    public class LinuxFileIdProvider : IFileIdProvider
    {
        /// <summary>
        /// Only st_dev and st_ino are read from this record. Size leaves room for the whole native
        /// struct stat (128 bytes on arm64, 144 on x86-64), which libc writes in full.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 256)]
        private struct StatStruct
        {
            public ulong st_dev;
            public ulong st_ino;
            public ulong st_nlink;
            public uint st_mode;
            public uint st_uid;
            public uint st_gid;
            public int __pad0;
            public ulong st_rdev;
            public long st_size;
            public long st_blksize;
            public long st_blocks;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int stat([MarshalAs(UnmanagedType.LPStr)] string pathname, out StatStruct statbuf);

        public string GetFileId(string filePath)
        {
            try
            {
                if (stat(filePath, out var statBuffer) == 0)
                {
                    // Example: dev 0x803 and ino 0x1A2B give "00000803:0000000000001A2B". Widths
                    // are minimums, so larger values print more digits.
                    return $"{statBuffer.st_dev:X8}:{statBuffer.st_ino:X16}";
                }
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
