/*
 * Builds a file identity string from the volume serial number and the 64-bit file index that
 * Windows reports for an open handle, so the identity does not depend on which path was used to
 * reach the file.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace BriveVo.Classes.Platform
{
    /// <summary>
    /// Provedor NTFS para extração de File ID de 128 bits (Volume Serial + File Index).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsFileIdProvider : IFileIdProvider
    {
        /// <summary>
        /// The field order and sizes must match the native structure that
        /// GetFileInformationByHandle fills, and Sequential layout keeps that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            SafeFileHandle hFile,
            out BY_HANDLE_FILE_INFORMATION lpFileInformation);

        public string GetFileId(string filePath)
        {
            try
            {
                // Sharing read, write and delete lets the open succeed even while other processes
                // hold the file open for writing or deletion.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                if (GetFileInformationByHandle(fs.SafeFileHandle, out var info))
                {
                    // For example, FileIndexHigh 0x1 and FileIndexLow 0x2A give 0x100000002A, and
                    // with serial 0x1234ABCD the result is "1234ABCD:000000010000002A".
                    ulong fileIndex = ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow;
                    // Formato: <VolumeSerial(8 hex)>:<FileIndex(16 hex)>
                    return $"{info.VolumeSerialNumber:X8}:{fileIndex:X16}";
                }
            }
            catch { }
            // An empty string covers both a failed open and a false return from the API.
            return string.Empty;
        }
    }
}
