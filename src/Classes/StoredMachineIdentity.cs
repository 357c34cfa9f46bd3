/*
 * Holds the UUID and secret stored for this machine, together with BIOS, board or CPU, OS and disk
 * identifiers. The strings default to empty, and ProvisionedAtUtc defaults to the UTC time of
 * construction.
 */
using System;

namespace BriveVo.Classes;

/// <summary>
/// Persisted identity for this endpoint.
/// </summary>
public sealed class StoredMachineIdentity
{
    public string MachineUuid { get; set; } = string.Empty;
    public string MachineSecret { get; set; } = string.Empty;
    public string BiosUuid { get; set; } = string.Empty;
    public string BoardOrCpuId { get; set; } = string.Empty;
    public string OsMachineId { get; set; } = string.Empty;
    public string SystemDiskId { get; set; } = string.Empty;
    public DateTime ProvisionedAtUtc { get; set; } = DateTime.UtcNow;
}
