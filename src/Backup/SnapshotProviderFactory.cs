/*
 * Chooses how files are read during a backup: a VSS snapshot provider on Windows, falling back to
 * direct reads with a logged message if creating it throws, and direct reads on every other
 * system.
 */
using System;
using System.Collections.Generic;
using BriveVo.Classes;

namespace BriveVo.Backup;

public static class SnapshotProviderFactory
{
    public static ISnapshotProvider Create(IEnumerable<string> paths)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return VssSnapshotManager.Create(paths);
            }
            catch (Exception ex)
            {
                HelperClass.Log("SnapshotFactory", $"Falha ao inicializar VSS no Windows: {ex.Message}. Recorrendo a leitura direta.");
                return new DirectReadSnapshotProvider();
            }
        }
        else
        {
            return new DirectReadSnapshotProvider();
        }
    }
}
