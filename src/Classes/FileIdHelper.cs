/*
 * Picks a Windows or Linux file-ID provider once, by operating system, and forwards every
 * GetFileId call to it.
 */
using System;
using BriveVo.Classes.Platform;

namespace BriveVo.Classes
{
    public static class FileIdHelper
    {
        private static readonly IFileIdProvider _provider = OperatingSystem.IsWindows()
            ? new WindowsFileIdProvider()
            : new LinuxFileIdProvider();

        public static string GetFileId(string filePath)
        {
            return _provider.GetFileId(filePath);
        }
    }
}
