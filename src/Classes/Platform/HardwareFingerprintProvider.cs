/*
 * Builds a machine fingerprint from hardware and OS identifiers. GetFactors collects them once per
 * process through a locked, cached call, using WMI and the registry on Windows or sysfs and
 * machine-id files on Linux. Every raw value passes through IsGenericOemValue, so placeholder
 * firmware strings become empty fields instead of becoming part of the identity.
 * ComputeFallbackDeterministicUuid turns the collected factors into a stable GUID-shaped string,
 * and GetPhysicalMacAddresses separately lists MAC addresses of adapters that don't look virtual.
 * Every probe catches its own exceptions, so missing permissions or absent devices yield empty
 * fields rather than failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
#pragma warning disable CA1416

namespace BriveVo.Classes.Platform
{
    /// <summary>
    /// Value holder filled by the collectors; an identifier that was missing, unreadable or generic
    /// stays an empty string, never null.
    /// </summary>
    public sealed class HardwareFingerprintFactors
    {
        public string BiosUuid { get; init; } = string.Empty;
        public string BoardOrCpuId { get; init; } = string.Empty;
        public string OsMachineId { get; init; } = string.Empty;
        public string SystemDiskId { get; init; } = string.Empty;
        /// <summary>
        /// This default only applies when a holder is built without setting the property; both
        /// collectors replace it with a name plus the OS version, and it is not part of the UUID
        /// seed.
        /// </summary>
        public string OperatingSystemName { get; init; } = OperatingSystem.IsWindows() ? "Windows" : "Linux";
    }

    public static class HardwareFingerprintProvider
    {
        /// <summary>
        /// Placeholder values that firmware can report in place of real identifiers; lookups ignore
        /// case, so any casing of an entry counts as generic.
        /// </summary>
        private static readonly HashSet<string> InvalidOemStrings = new(StringComparer.OrdinalIgnoreCase)
        {
            "03000200-0400-0500-0006-000700080009",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "00000000-0000-0000-0000-000000000000",
            "03020100-0504-0706-0809-0A0B0C0D0E0F",
            "To Be Filled By O.E.M.",
            "To be filled by O.E.M.",
            "Default string",
            "System Serial Number",
            "None",
            "Not Specified",
            "Not Applicable",
            "INVALID",
            "123456789"
        };

        /// <summary>
        /// Lowercase substrings matched against an adapter's name and description. A hit on any one
        /// excludes the adapter from the MAC list, so short entries such as "tun" or "tap" also
        /// exclude any adapter whose text merely contains them.
        /// </summary>
        private static readonly string[] VirtualAdapterKeywords = new[]
        {
            "hyper-v", "vethernet", "docker", "wsl", "zerotier", "tailscale", "openvpn", "tap-windows", "wintun", "wireguard", "fortinet", "fortissl", "cisco anyconnect", "vmware", "virtualbox", "vboxnet", "virbr", "veth", "tun", "tap", "hamachi", "radmin", "loopback"
        };

        /// <summary>
        /// Process-wide cache written only inside the lock; reads outside it are the fast path of
        /// the double check in GetFactors.
        /// </summary>
        private static HardwareFingerprintFactors? _cachedFactors;
        private static readonly object _lock = new();

        /// <summary>
        /// Returns true when a value can't serve as an identifier: it is null or blank, is under
        /// four characters after trimming, is a listed placeholder, or has eight or more characters
        /// that are all zeros or all F once dashes, colons and spaces are removed. For example,
        /// "00:00:00:00:00:00" strips to twelve zeros and is generic, while "FFFF" strips to only
        /// four characters, skips the repeat check and counts as valid.
        /// </summary>
        public static bool IsGenericOemValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            
            string cleanValue = value.Trim();
            if (cleanValue.Length < 4) return true;

            if (InvalidOemStrings.Contains(cleanValue)) return true;

            // Verifica padrões de repetições nulas/todos zeros ou todos Fs
            string stripped = cleanValue.Replace("-", "").Replace(":", "").Replace(" ", "");
            if (stripped.Length >= 8)
            {
                if (stripped.All(c => c == '0') || stripped.All(c => c == 'F' || c == 'f'))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first check avoids the lock once factors exist; the second, inside the lock, stops
        /// two threads from collecting at the same time. With forceRefresh both checks fail, so the
        /// factors are collected again and replace the cache for later callers.
        /// </summary>
        public static HardwareFingerprintFactors GetFactors(bool forceRefresh = false)
        {
            if (_cachedFactors != null && !forceRefresh)
                return _cachedFactors;

            lock (_lock)
            {
                if (_cachedFactors != null && !forceRefresh)
                    return _cachedFactors;

                if (OperatingSystem.IsWindows())
                {
                    _cachedFactors = CollectWindowsFactors();
                }
                else
                {
                    _cachedFactors = CollectLinuxFactors();
                }

                return _cachedFactors;
            }
        }

        /// <summary>
        /// Hashes the four identity fields joined by '|' with SHA-256 and uses the first 16 bytes
        /// as a GUID, so the same factors always give the same uppercase string. If every field is
        /// empty the seed is just "|||", and a random GUID is returned instead, which differs on
        /// each call. Field order matters: swapping two values changes the result.
        /// </summary>
        public static string ComputeFallbackDeterministicUuid(HardwareFingerprintFactors factors)
        {
            var seed = $"{factors.BiosUuid}|{factors.BoardOrCpuId}|{factors.OsMachineId}|{factors.SystemDiskId}";
            if (string.IsNullOrWhiteSpace(seed.Replace("|", "")))
            {
                return Guid.NewGuid().ToString().ToUpperInvariant();
            }

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            byte[] guidBytes = new byte[16];
            Array.Copy(hash, 0, guidBytes, 0, 16);
            // The Guid byte constructor reads the first three groups little-endian, so the printed
            // hex does not show the hash bytes in order. The result is still stable as long as
            // every caller derives it this same way.
            return new Guid(guidBytes).ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Skips loopback and tunnel interfaces, then any adapter whose lowercased name plus
        /// description contains a virtual keyword. Addresses are kept in enumeration order. A
        /// failure while enumerating returns whatever was gathered up to that point.
        /// </summary>
        public static IEnumerable<string> GetPhysicalMacAddresses()
        {
            var macs = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;

                    string desc = (nic.Name + " " + nic.Description).ToLowerInvariant();
                    bool isVirtual = VirtualAdapterKeywords.Any(k => desc.Contains(k));
                    if (isVirtual)
                        continue;

                    string mac = nic.GetPhysicalAddress().ToString();
                    // PhysicalAddress.ToString gives bare hex digits, so an Ethernet MAC is 12
                    // characters long; shorter addresses and all-zero or all-F addresses are
                    // dropped.
                    if (!string.IsNullOrWhiteSpace(mac) && mac.Length >= 12 && !IsGenericOemValue(mac))
                    {
                        macs.Add(mac);
                    }
                }
            }
            catch { }
            return macs;
        }

        /// <summary>
        /// Each source sits in its own try block, so one failing WMI class or registry read leaves
        /// the other fields intact. For multi-row queries the first non-generic row wins, and later
        /// rows are not read.
        /// </summary>
        private static HardwareFingerprintFactors CollectWindowsFactors()
        {
            string biosUuid = string.Empty;
            string boardSerial = string.Empty;
            string cpuId = string.Empty;
            string osMachineId = string.Empty;
            string diskSerial = string.Empty;

#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                // BIOS / SMBIOS UUID
                try
                {
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        var val = obj["UUID"]?.ToString()?.Trim();
                        if (!IsGenericOemValue(val))
                        {
                            biosUuid = val!;
                            break;
                        }
                    }
                }
                catch { }

                // Board Serial
                try
                {
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        var val = obj["SerialNumber"]?.ToString()?.Trim();
                        if (!IsGenericOemValue(val))
                        {
                            boardSerial = val!;
                            break;
                        }
                    }
                }
                catch { }

                // CPU ID
                try
                {
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        var val = obj["ProcessorId"]?.ToString()?.Trim();
                        if (!IsGenericOemValue(val))
                        {
                            cpuId = val!;
                            break;
                        }
                    }
                }
                catch { }

                // Machine GUID
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    var val = key?.GetValue("MachineGuid")?.ToString()?.Trim();
                    if (!IsGenericOemValue(val))
                        osMachineId = val!;
                }
                catch { }

                // Primary Disk Serial
                try
                {
                    // Only the drive that WMI reports as index 0 is queried, so the serial follows
                    // whichever disk holds that index.
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber, Index FROM Win32_DiskDrive WHERE Index = 0");
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        var val = obj["SerialNumber"]?.ToString()?.Trim();
                        if (!IsGenericOemValue(val))
                        {
                            diskSerial = val!;
                            break;
                        }
                    }
                }
                catch { }
            }
#pragma warning restore CA1416

            // Compor BoardOrCpuId
            string boardOrCpuId = string.Join("-", new[] { boardSerial, cpuId }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // BoardOrCpuId joins the non-empty board serial and CPU id with a dash. "SN1234" and
            // "CPU5678" give "SN1234-CPU5678"; when only one is present the dash is left out, and
            // when both are empty the field is empty.
            return new HardwareFingerprintFactors
            {
                BiosUuid = biosUuid,
                BoardOrCpuId = boardOrCpuId,
                OsMachineId = osMachineId,
                SystemDiskId = diskSerial,
                OperatingSystemName = "Windows (" + Environment.OSVersion.Version + ")"
            };
        }

        /// <summary>
        /// Reads the DMI product UUID and board serial from sysfs. The machine id comes from /etc,
        /// with the D-Bus copy as a fallback when the first is missing or generic. Files that need
        /// elevated rights or don't exist simply produce empty fields through ReadFileIfValid.
        /// </summary>
        private static HardwareFingerprintFactors CollectLinuxFactors()
        {
            string biosUuid = ReadFileIfValid("/sys/class/dmi/id/product_uuid");
            string boardSerial = ReadFileIfValid("/sys/class/dmi/id/board_serial");
            string osMachineId = ReadFileIfValid("/etc/machine-id");
            if (string.IsNullOrWhiteSpace(osMachineId))
            {
                osMachineId = ReadFileIfValid("/var/lib/dbus/machine-id");
            }

            string diskSerial = string.Empty;
            try
            {
                if (Directory.Exists("/dev/disk/by-uuid"))
                {
                    // File names under by-uuid are filesystem UUID links. They are sorted
                    // ordinally and the first is taken, so the choice depends on sort order rather
                    // than on which disk holds the system. An empty directory gives null, which
                    // IsGenericOemValue rejects, leaving the field empty.
                    var diskUuids = Directory.GetFiles("/dev/disk/by-uuid").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
                    var first = diskUuids.FirstOrDefault();
                    if (!IsGenericOemValue(first))
                    {
                        diskSerial = first!;
                    }
                }
            }
            catch { }

            // On Linux BoardOrCpuId carries only the board serial; no CPU identifier is read.
            return new HardwareFingerprintFactors
            {
                BiosUuid = biosUuid,
                BoardOrCpuId = boardSerial,
                OsMachineId = osMachineId,
                SystemDiskId = diskSerial,
                OperatingSystemName = "Linux (" + Environment.OSVersion.VersionString + ")"
            };
        }

        /// <summary>
        /// Returns the trimmed file content, or an empty string when the file is absent, unreadable
        /// or holds a generic value; exceptions never escape.
        /// </summary>
        private static string ReadFileIfValid(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path).Trim();
                    if (!IsGenericOemValue(content))
                        return content;
                }
            }
            catch { }
            return string.Empty;
        }
    }
}
#pragma warning restore CA1416
