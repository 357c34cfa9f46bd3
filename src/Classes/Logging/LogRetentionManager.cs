using System;
using System.IO;

namespace BriveVo.Classes.Logging
{
    /// <summary>
    /// Gerenciador inteligente de limpeza automática de logs antigos.
    /// Executa uma limpeza leve protegida no máximo uma vez por dia.
    /// </summary>
    public static class LogRetentionManager
    {
        /// <summary>
        /// State is static and unsynchronised, shared by every caller in the process; the flag and
        /// the date are only set after a full pass over the files.
        /// </summary>
        private static bool _retentionRanToday = false;
        private static DateTime _lastRunDate = DateTime.MinValue;

        /// <summary>
        /// Executa a limpeza de logs de forma silenciosa e segura.
        /// </summary>
        public static void RunRetentionCheck(string logDirectory, int retentionDays = 30)
        {
            try
            {
                // Evita execuções repetidas no decorrer do mesmo dia
                if (_retentionRanToday && _lastRunDate.Date == DateTime.Today) return;
                if (!Directory.Exists(logDirectory)) return;

                // Example: retentionDays 30 on the 31st at 10:00 deletes files last written before
                // the 1st at 10:00; zero or negative values move the cutoff to now or the future.
                DateTime cutoffDate = DateTime.Now.AddDays(-retentionDays);
                var di = new DirectoryInfo(logDirectory);

                // Localiza os arquivos de log principais e os arquivos HTML gerados pelo dashboard
                var files = di.GetFiles("zaltato_*.*");
                int deletedCount = 0;

                // The "zaltato_*.*" mask can return other extensions, so only .log and .html files
                // are removed; all others are left untouched.
                foreach (var file in files)
                {
                    // Deleta logs .log e .html com mais de X dias de modificação
                    if (file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase) || 
                        file.Extension.Equals(".html", StringComparison.OrdinalIgnoreCase))
                    {
                        if (file.LastWriteTime < cutoffDate)
                        {
                            // A locked or undeletable file is skipped and will be retried on a
                            // later day's run.
                            try
                            {
                                file.Delete();
                                deletedCount++;
                            }
                            catch { /* Ignora falhas de lock de I/O em arquivos abertos */ }
                        }
                    }
                }

                // If enumeration throws, these are not set and the next call retries the same day.
                _retentionRanToday = true;
                _lastRunDate = DateTime.Today;

                if (deletedCount > 0)
                {
                    Console.WriteLine($"[LogRetention] {deletedCount} arquivo(s) de log com mais de {retentionDays} dias foram limpos com sucesso.");
                }
            }
            catch
            {
                // Proteção silenciosa total
            }
        }
    }
}
