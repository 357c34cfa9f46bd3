/*
 * Decides which directories a filesystem walk skips and builds a tree of Pasta nodes in parallel,
 * each holding the total size of its files and subfolders. GetFolderStructure applies
 * ShouldIgnoreDirectory both to the start path and to each child before recursing.
 * MapearComputador only writes a log entry and completes at once.
 */
using System.Collections.Concurrent;
using BriveVo.Classes;
using BriveVo.Classes.Logging;

namespace BriveVo.Classes;

public class MapeamentoClass
{
    internal async Task MapearComputador(bool init = false, bool wait = true)
    {
        // Logs a message and returns a completed task; the parameters are not read.
        HelperClass.Log("Mapeamento", "Navegação em tempo real sob demanda ativa via SignalR. Varredura completa em segundo plano desativada.", null, null, true, true);
        await Task.CompletedTask;
    }

    public static bool ShouldIgnoreDirectory(DirectoryInfo dir)
    {
        try
        {
            // Reparse points are skipped so junctions and symlinks are not followed into loops or
            // onto other volumes.
            if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return true;

            string name = dir.Name;
            // Names are compared case-insensitively on every OS, so for example a folder named
            // "temp" anywhere in the tree is skipped; only the proc/sys/dev/run/lost+found group
            // is limited to Linux.
            if (name.StartsWith("$", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Windows", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Recovery", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Config.Msi", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("PerfLogs", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (OperatingSystem.IsLinux())
            {
                if (name.Equals("proc", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("sys", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("dev", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("run", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("lost+found", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (name.Equals("INetCache", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Temporary Internet Files", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("SenseCM", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("SenseNDR", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Windows Defender Advanced Threat Protection", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Temp", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
        catch
        {
            // If reading the attributes throws, the directory is skipped rather than walked.
            return true;
        }
    }

    /// <summary>
    /// Returns null for an ignored or unreadable directory, so the parent simply omits it.
    /// </summary>
    private static async Task<Pasta> GetFolderStructure(string path, ParallelOptions parallelOptions)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(path);
            if (ShouldIgnoreDirectory(directoryInfo))
                return null;

            var node = new Pasta
            {
                Nome = directoryInfo.Name,
                Caminho = path.EndsWith('\\') ? path : path + "\\"
            };

            long fileSizes = 0;
            try
            {
                // Counts only files directly in this folder; if enumeration fails partway, the
                // sizes already added are kept.
                foreach (var fileInfo in directoryInfo.EnumerateFiles())
                    fileSizes += fileInfo.Length;
            }
            catch { }

            var subDirs = directoryInfo.GetDirectories().Where(d => !ShouldIgnoreDirectory(d));

            var subPastas = new ConcurrentDictionary<string, Pasta>();
            // Children are walked concurrently, so the results go into a ConcurrentDictionary that
            // is copied into a plain dictionary once all children finish.
            await Parallel.ForEachAsync(subDirs, parallelOptions, async (subDir, token) =>
            {
                Pasta subPasta = await GetFolderStructure(subDir.FullName, parallelOptions);
                if (subPasta != null)
                    subPastas.TryAdd(subPasta.Caminho, subPasta);
            });

            node.Pastas = subPastas.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            // Folder size is its own files plus each child's total, with a null child size counted
            // as 0; e.g. 10 bytes of files and children of 100 and 50 give 160.
            node.Tamanho = fileSizes + node.Pastas.Sum(p => p.Value.Tamanho ?? 0);

            return node;
        }
        catch (UnauthorizedAccessException) { return null; }
        catch (IOException) { return null; }
        catch (Exception ex)
        {
            HelperClass.Log("Mapeamento", "Erro: " + path + " - " + ex.Message);
            return null;
        }
    }
}
