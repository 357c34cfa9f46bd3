// Stand-in for the AlphaVSS library (namespace Alphaleonis.Win32.Vss), which the package registry
// here does not serve. It holds only the types and members that src/Backup/VssSnapshotManager.cs and
// src/Backup/AgentVssAssemblyResolver.cs use. The Volume Shadow Copy Service is a Windows OS
// service that no machine here has, so asking the factory for backup components always fails with
// PlatformNotSupportedException; VssSnapshotManager catches that and falls back to direct reads.
using System.Reflection;

namespace Alphaleonis.Win32.Vss;

/// <summary>Loads the platform-specific VSS implementation assembly.</summary>
public interface IVssAssemblyResolver
{
    Assembly LoadAssembly(AssemblyName assemblyName);
}

public enum VssSnapshotContext { Backup }

public enum VssBackupType { Full }

public sealed class VssSnapshotProperties
{
    public string SnapshotDeviceObject { get; init; } = string.Empty;
}

/// <summary>One snapshot session against the VSS service.</summary>
public interface IVssBackupComponents : IDisposable
{
    void InitializeForBackup(string? bwcmXml);
    void SetContext(VssSnapshotContext context);
    void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
    Guid StartSnapshotSet();
    bool IsVolumeSupported(string volumeName);
    Guid AddToSnapshotSet(string volumeName);
    void PrepareForBackup();
    void DoSnapshotSet();
    VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
    void BackupComplete();
    void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
}

public interface IVssFactory
{
    IVssBackupComponents CreateVssBackupComponents();
}

public sealed class VssFactoryProvider(IVssAssemblyResolver resolver)
{
    public IVssAssemblyResolver Resolver { get; } = resolver;

    public IVssFactory GetVssFactory() => new UnavailableVssFactory();

    private sealed class UnavailableVssFactory : IVssFactory
    {
        public IVssBackupComponents CreateVssBackupComponents() =>
            throw new PlatformNotSupportedException("Volume Shadow Copy Service is not available on this machine.");
    }
}
