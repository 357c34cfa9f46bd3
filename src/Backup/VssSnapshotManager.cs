/*
 * Creates Windows Volume Shadow Copy snapshots for the volumes that hold a set of paths, and maps
 * file paths into those snapshots so reads see one frozen, consistent view. Create first runs
 * EnsureNativeDlls, once per process: it extracts the embedded native DLLs to a shared
 * application-data folder, puts that folder on the DLL search path and PATH, and hooks the
 * assembly-resolution events. Initialize then gathers the distinct volume roots, builds a single
 * snapshot set and records each volume's device object. Managers holding a snapshot are registered
 * in a static set so ForceCleanupAllSnapshots can release them. Cleanup, reached through Dispose
 * or a failed Initialize, unregisters the manager and deletes the set.
 */
using Alphaleonis.Win32.Vss;
using BriveVo.Classes;
using BriveVo.Classes.Logging;

namespace BriveVo.Backup;

/// <summary>
/// Interface para provedores de snapshot.
/// </summary>
public interface ISnapshotProvider : IDisposable
{
    /// <summary>
    /// Verifica se o snapshot está ativo.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Retorna o caminho seguro/acessível correspondente ao caminho original dentro do snapshot.
    /// </summary>
    /// <param name="originalPath">Caminho original do arquivo (ex: C:\Windows\System32)</param>
    /// <returns>Caminho do snapshot (ex: \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\Windows\System32)</returns>
    string GetSnapshotFilePath(string originalPath);
}

/// <summary>
/// Gerencia a criação do VSS (Volume Shadow Copy Service) para backup consistente.
/// O VSS congela o volume momentaneamente e cria uma cópia shallow instantânea,
/// permitindo ler todos os arquivos na sua versão consistente.
/// </summary>
public class VssSnapshotManager : ISnapshotProvider
{
    /// <summary>
    /// Non-null from Initialize until Cleanup, which completes the backup, deletes the set and
    /// disposes this object.
    /// </summary>
    private IVssBackupComponents? _backupComponents;
    /// <summary>
    /// Guid.Empty means there is no snapshot set to delete; Cleanup resets it to that value.
    /// </summary>
    private Guid _snapshotSetId = Guid.Empty;
    /// <summary>
    /// Key is a normalized volume root such as "C:\", matched ignoring case. It is filled only
    /// after DoSnapshotSet succeeds.
    /// </summary>
    private readonly Dictionary<string, (Guid SnapshotId, string DeviceObject)> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    
    // Registro estático de snapshots ativos para cleanup forçado em caso de travamentos do Alphaleonis
    private static readonly HashSet<VssSnapshotManager> _activeManagers = new();
    /// <summary>
    /// Guards _activeManagers, which static callers read while Initialize and Cleanup write it.
    /// </summary>
    private static readonly object _activeLock = new();

    /// <summary>
    /// Força a liberação de todos os snapshots VSS ativos no processo. Usado em timeouts e encerramentos forçados.
    /// </summary>
    public static void ForceCleanupAllSnapshots()
    {
        List<VssSnapshotManager> toDispose;
        lock (_activeLock)
        {
            // The copy is taken under the lock so that each Dispose, whose Cleanup takes the same
            // lock to remove itself, runs outside it and does not change the set during iteration.
            toDispose = _activeManagers.ToList();
        }

        if (toDispose.Count == 0)
        {
            HelperClass.Log("VSS Cleanup", "Nenhum snapshot VSS pendente de liberação.", writeFile: false);
            return;
        }

        HelperClass.Log("VSS Cleanup", $"Iniciando liberação forçada de {toDispose.Count} snapshot(s) VSS ativo(s)...", writeFile: false);

        // Each manager is disposed on its own, so one failure is logged and the rest are still
        // released.
        foreach (var manager in toDispose)
        {
            try
            {
                manager.Dispose();
            }
            catch (Exception ex)
            {
                HelperClass.Log("VSS Cleanup", $"Erro ao liberar snapshot VSS: {ex.Message}", writeFile: false);
            }
        }
    }

    /// <summary>
    /// Retorna a quantidade de snapshots VSS ativos.
    /// </summary>
    public static int ActiveSnapshotCount
    {
        get
        {
            lock (_activeLock) return _activeManagers.Count;
        }
    }

    /// <summary>
    /// Becomes true only when Initialize mapped at least one volume; Cleanup sets it back to false.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Cria shadow copies para os volumes dos caminhos informados.
    /// Deduplica por unidade (ex: C:\Users e C:\ProgramData compartilham a mesma shadow de C:)
    /// </summary>
    public static VssSnapshotManager Create(IEnumerable<string> paths)
    {
        // Native setup must come before Initialize, because the VSS factory loads the native
        // assembly.
        EnsureNativeDlls();
        var manager = new VssSnapshotManager();
        manager.Initialize(paths);
        return manager;
    }

    /// <summary>
    /// SetDllDirectory adds one folder to the Win32 DLL search order; each call replaces the folder
    /// set by the previous one.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Set only after setup succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private static bool _nativeInitialized = false;
    private static readonly object _initLock = new();

    /// <summary>
    /// Extrai as DLLs nativas AlphaVSS.x64.dll e Ijwhost.dll dos recursos embutidos
    /// para %ProgramData%\Verteron\ZaltaTo\vss_native e inclui essa pasta na busca de DLLs
    /// via SetDllDirectory(...) do Kernel32.
    /// </summary>
    public static void EnsureNativeDlls()
    {
        if (_nativeInitialized) return;
        lock (_initLock)
        {
            // Second check inside the lock: the first caller that wins initializes, and later
            // callers return here.
            if (_nativeInitialized) return;

            try
            {
                var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var vssDir = Path.Combine(baseDir, "Lanbevan", "ZaltaTo", "vss_native");
                Directory.CreateDirectory(vssDir);

                var alphaVssTarget = Path.Combine(vssDir, "AlphaVSS.x64.dll");
                var ijwHostTarget = Path.Combine(vssDir, "Ijwhost.dll");

                // An existing file is rewritten only if it is missing or its bytes differ from the
                // embedded resource.
                ExtractResourceIfMissing("AlphaVSS.x64.dll", alphaVssTarget);
                ExtractResourceIfMissing("Ijwhost.dll", ijwHostTarget);

                // 1. Força Kernel32 a incluir %ProgramData%\Verteron\ZaltaTo\vss_native na busca de DLLs.
                SetDllDirectory(vssDir);

                // 2. Injeta <vss_native> na variável PATH do processo atual, cobrindo dependências secundárias.
                var currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                if (!currentPath.Contains(vssDir, StringComparison.OrdinalIgnoreCase))
                {
                    Environment.SetEnvironmentVariable("PATH", vssDir + ";" + currentPath);
                }

                // 3. Registra os resolvers de redirecionamento dinâmico seguro em .NET Core.
                System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (context, assemblyName) =>
                {
                    // Resolving fires only after default probing fails. Names starting with
                    // "AlphaVSS.x64" load the extracted copy first, then the one in the app base
                    // directory. Returning null leaves the lookup to other handlers.
                    if (assemblyName.Name != null && assemblyName.Name.StartsWith("AlphaVSS.x64", StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(alphaVssTarget))
                        {
                            return context.LoadFromAssemblyPath(alphaVssTarget);
                        }
                        var localPath = Path.Combine(AppContext.BaseDirectory, "AlphaVSS.x64.dll");
                        if (File.Exists(localPath))
                        {
                            return context.LoadFromAssemblyPath(localPath);
                        }
                    }
                    return null;
                };

                // Same lookup through the AppDomain event using LoadFrom. Any exception is
                // swallowed and null is returned.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    try
                    {
                        var requestedAsm = new System.Reflection.AssemblyName(args.Name).Name;
                        if (requestedAsm != null && requestedAsm.StartsWith("AlphaVSS.x64", StringComparison.OrdinalIgnoreCase))
                        {
                            if (File.Exists(alphaVssTarget))
                            {
                                return System.Reflection.Assembly.LoadFrom(alphaVssTarget);
                            }
                            var localPath = Path.Combine(AppContext.BaseDirectory, "AlphaVSS.x64.dll");
                            if (File.Exists(localPath))
                            {
                                return System.Reflection.Assembly.LoadFrom(localPath);
                            }
                        }
                    }
                    catch { }
                    return null;
                };

                _nativeInitialized = true;
            }
            catch (Exception ex)
            {
                // The error is logged and the flag stays false, so Create continues and Initialize
                // handles any load failure.
                HelperClass.Log("VSS Native Init", $"Erro ao inicializar DLLs nativas do VSS: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with the suffix, ignoring case, and writes
    /// it to targetPath.
    /// </summary>
    private static void ExtractResourceIfMissing(string resourceSuffix, string targetPath)
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase));

            // With no matching resource nothing is written, and loading relies on the fallback
            // locations.
            if (string.IsNullOrEmpty(resourceName)) return;

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return;

            // The length comparison is a cheap filter; only files of equal length get the full
            // byte comparison.
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length == stream.Length)
            {
                // A file already there is kept only when its bytes are the embedded ones.
                using var embedded = new MemoryStream();
                stream.CopyTo(embedded);
                if (File.ReadAllBytes(targetPath).AsSpan().SequenceEqual(embedded.ToArray())) return;
                // The comparison consumed the stream, so it is rewound before the write copies it
                // from the start.
                stream.Position = 0;
            }

            // FileMode.Create truncates an existing file. Any IO error is swallowed by the catch
            // below, which leaves the old file as it was.
            using var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.CopyTo(fs);
        }
        catch { }
    }

    private void Initialize(IEnumerable<string> paths)
    {
        try
        {
            var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                try
                {
                    var root = Path.GetPathRoot(path);
                    if (!string.IsNullOrEmpty(root))
                    {
                        // Gives "C:" and "C:\" the same key "C:\"; a UNC root "\\srv\share"
                        // becomes "\\srv\share\". The HashSet then leaves one entry per volume.
                        var normalized = root.TrimEnd('\\') + "\\";
                        volumes.Add(normalized);
                    }
                }
                catch { }
            }

            // With no usable root, no VSS objects are created and IsActive stays false.
            if (volumes.Count == 0) return;

            var resolver = new AgentVssAssemblyResolver();
            var factoryProvider = new VssFactoryProvider(resolver);
            var factory = factoryProvider.GetVssFactory();
            _backupComponents = factory.CreateVssBackupComponents();

            // InitializeForBackup, SetContext and SetBackupState must all come before
            // StartSnapshotSet; here the backup state declares a full backup.
            _backupComponents.InitializeForBackup(null);
            _backupComponents.SetContext(VssSnapshotContext.Backup);
            _backupComponents.SetBackupState(false, true, VssBackupType.Full, false);
            
            _snapshotSetId = _backupComponents.StartSnapshotSet();
            
            var volumeSnapshotIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var vol in volumes)
            {
                // Unsupported volumes are skipped, so paths on them fall back to direct reads in
                // GetSnapshotFilePath.
                if (_backupComponents.IsVolumeSupported(vol))
                {
                    var id = _backupComponents.AddToSnapshotSet(vol);
                    volumeSnapshotIds[vol] = id;
                }
            }

            // This early return leaves the components and the set id assigned while IsActive is
            // false. They are released only when Dispose runs Cleanup.
            if (volumeSnapshotIds.Count == 0) return;

            // PrepareForBackup must precede DoSnapshotSet, which actually creates the shadow
            // copies for every volume added.
            _backupComponents.PrepareForBackup();
            _backupComponents.DoSnapshotSet();

            foreach (var kvp in volumeSnapshotIds)
            {
                // The device object is a path such as
                // \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1, used later as the base for file
                // paths.
                var props = _backupComponents.GetSnapshotProperties(kvp.Value);
                _snapshots[kvp.Key] = (kvp.Value, props.SnapshotDeviceObject);
                HelperClass.Log("VSS Snapshot", 
                    $"Volume {kvp.Key} mapeado para {props.SnapshotDeviceObject}");
            }

            IsActive = _snapshots.Count > 0;

            if (IsActive)
            {
                lock (_activeLock)
                {
                    // Only active managers are registered, so ActiveSnapshotCount counts live
                    // snapshots only.
                    _activeManagers.Add(this);
                }
            }
        }
        catch (Exception ex)
        {
            HelperClass.Log("VSS Snapshot",
                $"Aviso: Não foi possível criar snapshot VSS ({ex.GetType().Name}: {ex.Message}). Detalhes: {ex}. Continuando com leitura direta.");
            // Any failure deletes the partly built set, and the caller keeps an inactive manager
            // that reads files directly.
            Cleanup();
        }
    }

    /// <summary>
    /// Retorna o caminho do arquivo dentro do snapshot VSS.
    /// Se o snapshot não existir, retorna o caminho original com prefixo estendido.
    /// </summary>
    public string GetSnapshotFilePath(string originalFilePath)
    {
        if (!IsActive)
            return FileEnumerationProcess.EnsureExtendedPathIfNeeded(originalFilePath);

        try
        {
            // The extended prefix is removed so that GetPathRoot sees a plain drive root that can
            // match a _snapshots key.
            var cleanPath = FileEnumerationProcess.StripExtendedPrefix(originalFilePath);
            var root = Path.GetPathRoot(cleanPath);
            if (!string.IsNullOrEmpty(root))
            {
                var normalized = root.TrimEnd('\\') + "\\";
                if (_snapshots.TryGetValue(normalized, out var snapshot))
                {
                    // Example: "C:\Users\a\f.txt" has root "C:\", which gives "Users\a\f.txt";
                    // combined with the device object this becomes
                    // "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\Users\a\f.txt".
                    var relative = cleanPath.Substring(root.Length).TrimStart('\\');
                    return Path.Combine(snapshot.DeviceObject, relative);
                }
            }
        }
        catch { }

        // Reached when the volume has no snapshot or the mapping threw.
        return FileEnumerationProcess.EnsureExtendedPathIfNeeded(originalFilePath);
    }

    private void Cleanup()
    {
        lock (_activeLock)
        {
            // Removing the manager first keeps ForceCleanupAllSnapshots from picking it again. A
            // second Cleanup finds _backupComponents null and does nothing further.
            _activeManagers.Remove(this);
        }

        IsActive = false;
        _snapshots.Clear();

        if (_backupComponents != null)
        {
            try
            {
                if (_snapshotSetId != Guid.Empty)
                {
                    // A failure in BackupComplete is ignored so that DeleteSnapshotSet is still
                    // attempted; true forces the deletion.
                    try { _backupComponents.BackupComplete(); } catch { }
                    try
                    {
                        _backupComponents.DeleteSnapshotSet(_snapshotSetId, true);
                        HelperClass.Log("VSS Snapshot", "Snapshot liberado com sucesso.");
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // Runs even if deletion failed, so the components are always dropped and the id
                // reset.
                try { _backupComponents.Dispose(); } catch { }
                _backupComponents = null;
                _snapshotSetId = Guid.Empty;
            }
        }
    }

    public void Dispose()
    {
        Cleanup();
        // Called because Cleanup has already released everything, so no finalization is needed.
        GC.SuppressFinalize(this);
    }
}
