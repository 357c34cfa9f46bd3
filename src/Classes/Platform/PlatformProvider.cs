/*
 * Lazily creates one ISystemInfoProvider for the process and hands the same instance to every
 * caller of Current.
 */
using System.Runtime.Versioning;

namespace BriveVo.Classes.Platform
{
    /// <summary>
    /// Fábrica singleton do provedor de sistema operacional ativo.
    /// </summary>
    public static class PlatformProvider
    {
        private static ISystemInfoProvider? _current;
        private static readonly object _lock = new();

        /// <summary>
        /// The unlocked check serves later calls cheaply. The second check inside the lock stops
        /// two racing first calls from each building a provider. Windows gets the Windows provider,
        /// and any other OS gets the Linux one.
        /// </summary>
        public static ISystemInfoProvider Current
        {
            get
            {
                if (_current != null) return _current;
                lock (_lock)
                {
                    if (_current != null) return _current;
                    
                    if (OperatingSystem.IsWindows())
                    {
                        _current = new WindowsSystemInfoProvider();
                    }
                    else
                    {
                        _current = new LinuxSystemInfoProvider();
                    }
                }
                return _current;
            }
        }
    }
}
