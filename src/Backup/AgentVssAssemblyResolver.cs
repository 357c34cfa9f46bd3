using Alphaleonis.Win32.Vss;
using System.Reflection;
using System.Runtime.Loader;

namespace BriveVo.Backup;

/// <summary>
/// Resolver customizado para carregar a DLL nativa do Alphaleonis (AlphaVSS.x64.dll)
/// da pasta protegida %ProgramData%\Verteron\ZaltaTo\vss_native de forma robusta 
/// para uso em System.Runtime.Loader.AssemblyLoadContext.
/// </summary>
public class AgentVssAssemblyResolver : IVssAssemblyResolver
{
    /// <summary>
    /// Whatever name is requested, the first AlphaVSS.x64.dll found in ProgramData, then the
    /// executable folder, then LocalApplicationData is loaded into the default context.
    /// Assembly.Load is reached only when none exists or a probe throws.
    /// </summary>
    public Assembly LoadAssembly(AssemblyName assemblyName)
    {
        try
        {
            // 1. Procura na pasta protegida do Agent
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // This folder must match the one EnsureNativeDlls extracts into.
            var vssDir = Path.Combine(baseDir, "Lanbevan", "ZaltaTo", "vss_native");
            var protectedPath = Path.Combine(vssDir, "AlphaVSS.x64.dll");

            if (File.Exists(protectedPath))
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(protectedPath);
            }

            // 2. Procura no diretório base do executável como fallback
            var localPath = Path.Combine(AppContext.BaseDirectory, "AlphaVSS.x64.dll");
            if (File.Exists(localPath))
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(localPath);
            }

            // 3. Procura na pasta Local AppData fallback
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaTo", "vss_native");
            var appDataPath = Path.Combine(appDataDir, "AlphaVSS.x64.dll");
            if (File.Exists(appDataPath))
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(appDataPath);
            }
        }
        catch { }

        // Por garantia, tenta o load normal caso esteja em path do GAC/runtime
        return Assembly.Load(assemblyName);
    }
}
