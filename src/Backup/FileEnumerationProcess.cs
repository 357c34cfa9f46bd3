/*
 * Builds the list of files for one backup run, reconciles it with the saved backup state, and
 * writes changed files into the FilePaths channel that StreamBlockSplitter.Run reads. Source paths
 * are expanded in parallel into one case-insensitive set of plain paths, using the long-path
 * helpers to reach deep trees on Windows. On incremental runs, files missing from disk are matched
 * to new files by file id or by a unique size and timestamp pair, so a move reuses stored blocks;
 * unmatched entries are reported deleted. The FilePaths writer is completed on every exit, which
 * lets the reader downstream finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BriveVo.Classes;

namespace BriveVo.Backup;

public static class FileEnumerationProcess
{
    /// <summary>
    /// Adds the Windows extended-length prefix only to paths of 240 characters or more; shorter or
    /// already-prefixed paths, blank input and non-Windows systems get the input back. A UNC path
    /// loses its two leading backslashes, so \\server\share\x becomes \\?\UNC\server\share\x.
    /// </summary>
    public static string EnsureExtendedPathIfNeeded(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !OperatingSystem.IsWindows()) return path;
        if (path.StartsWith("\\\\?\\", StringComparison.Ordinal)) return path;

        if (path.Length >= 240)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return @"\\?\UNC\" + path.Substring(2);
            return @"\\?\" + path;
        }
        return path;
    }

    /// <summary>
    /// Undoes EnsureExtendedPathIfNeeded so results and state keys hold ordinary paths:
    /// \\?\UNC\server\share becomes \\server\share and \\?\C:\x becomes C:\x. Paths starting
    /// \\?\GLOBALROOT come back as they are.
    /// </summary>
    public static string StripExtendedPrefix(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;

        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + path.Substring(8);
            
        if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) && !path.StartsWith(@"\\?\GLOBALROOT", StringComparison.OrdinalIgnoreCase))
            return path.Substring(4);
            
        return path;
    }

    public static async Task<EnumerationResult> Run(
        Channels channels,
        IEnumerable<string> sourcePaths,
        BackupState backupState,
        CancellationToken token)
    {
        try
        {
            var result = new EnumerationResult();
            int filesProcessed = 0;
            int filesSkipped = 0;
            // New paths whose blocks were carried over from a moved entry; the queueing pass
            // leaves them out.
            var movedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var enumOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.PlatformDefault
            };

            // Directories are walked recursively, skipping inaccessible entries, and each result
            // is stripped back to a plain path; a single file keeps the caller's spelling; a blank
            // or missing path adds nothing. The case-insensitive set drops duplicates when source
            // paths overlap.
            var allFiles = sourcePaths
                .AsParallel()
                .SelectMany(path =>
                {
                    if (string.IsNullOrWhiteSpace(path)) return Array.Empty<string>();

                    var extendedPath = EnsureExtendedPathIfNeeded(path);
                    if (Directory.Exists(extendedPath))
                        return Directory.EnumerateFiles(extendedPath, "*", enumOptions).Select(StripExtendedPrefix);

                    if (File.Exists(extendedPath))
                        return new[] { StripExtendedPrefix(path) };

                    return Array.Empty<string>();
                })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            result.TotalFiles = allFiles.Count;
            
            HelperClass.Log("Processando arquivos", 
                $"Iniciando análise de {allFiles.Count} arquivo(s) mapeado(s)...");

            // Full backups skip reconciliation: every enumerated file is queued and stored entries
            // are neither matched nor removed.
            if (!backupState.IsCurrentBackupFull)
            {
                var diskFilesSet = new HashSet<string>(allFiles, StringComparer.OrdinalIgnoreCase);

                // Deleted candidates are state entries not found on disk, new files are enumerated
                // paths with no state entry, and matching runs only when both lists are non-empty.
                var deletedMap = backupState.Files
                    .Where(kvp => !diskFilesSet.Contains(kvp.Key))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);

                var newFilesOnly = allFiles
                    .Where(path => !backupState.Files.ContainsKey(path))
                    .ToList();

                if (deletedMap.Count > 0 && newFilesOnly.Count > 0)
                {
                    // When several deleted entries share a file id, the first one found is kept.
                    var fileIdToDeleted = deletedMap
                        .Where(m => !string.IsNullOrEmpty(m.Value.FileId))
                        .GroupBy(m => m.Value.FileId!)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                    // Only size and timestamp pairs held by exactly one deleted entry are usable,
                    // so two deleted 100-byte files with the same timestamp are never matched this
                    // way.
                    var sizeDateToDeleted = deletedMap
                        .GroupBy(m => (m.Value.Size, m.Value.LastModified))
                        .Where(g => g.Count() == 1)
                        .ToDictionary(g => g.Key, g => g.First());

                    foreach (var newFile in newFilesOnly)
                    {
                        try
                        {
                            var fi = new FileInfo(newFile);
                            if (!fi.Exists) continue;

                            var newFileId = FileIdHelper.GetFileId(newFile);
                            KeyValuePair<string, FileState>? match = null;

                            // A file id found in the map decides alone: the match also needs equal
                            // size and timestamp, and if they differ the size lookup is not tried.
                            // That lookup runs only when the new file has no id or its id is not
                            // among the deleted entries.
                            if (!string.IsNullOrEmpty(newFileId) && fileIdToDeleted.TryGetValue(newFileId, out var fidMatch))
                            {
                                if (fidMatch.Value.Size == fi.Length && fidMatch.Value.LastModified == fi.LastWriteTime)
                                {
                                    match = fidMatch;
                                }
                            }
                            else if (sizeDateToDeleted.TryGetValue((fi.Length, fi.LastWriteTime), out var sizeMatch))
                            {
                                match = sizeMatch;
                            }

                            if (match.HasValue)
                            {
                                var oldPath = match.Value.Key;
                                var oldState = match.Value.Value;

                                // The old path is reported deleted and dropped from state, then
                                // the new path is recorded under the id just read, or the stored
                                // id when none was read.
                                result.DeletedFiles.Add(oldPath);
                                backupState.Files.TryRemove(oldPath, out _);

                                var resolvedId = !string.IsNullOrEmpty(newFileId) ? newFileId : oldState.FileId;

                                // Stored blocks are reused only when there are some, or the file
                                // is empty and needs none; those files join movedPaths and are not
                                // queued. Otherwise the new path is recorded with an empty block
                                // list and still goes through the queueing pass.
                                if ((oldState.Blocks != null && oldState.Blocks.Count > 0) || fi.Length == 0)
                                {
                                    var mappedBlocks = oldState.Blocks ?? new List<BackendUploader.BlockInfo>();
                                    backupState.UpdateFile(newFile, fi.Length, fi.LastWriteTime, resolvedId, mappedBlocks);
                                    result.MovedFiles[newFile] = mappedBlocks;
                                    movedPaths.Add(newFile);

                                    HelperClass.Log("Processando arquivos",
                                        $"[MOVIDO/RENOMEADO] {oldPath} -> {newFile}. {mappedBlocks.Count} bloco(s) ({HelperClass.FormatBytes(fi.Length)}) reaproveitado(s) com ZERO upload.");
                                }
                                else
                                {
                                    backupState.UpdateFile(newFile, fi.Length, fi.LastWriteTime, resolvedId, new List<BackendUploader.BlockInfo>());
                                    HelperClass.Log("Processando arquivos",
                                        $"[MOVIDO LEGADO] {oldPath} -> {newFile}. Identificado pelo NTFS FileId; indexando blocos para deduplicação.");
                                }

                                // Removing the consumed entry from all three lookups stops a
                                // second new file from claiming it; what is left in deletedMap
                                // becomes a plain deletion.
                                if (!string.IsNullOrEmpty(oldState.FileId))
                                    fileIdToDeleted.Remove(oldState.FileId);
                                sizeDateToDeleted.Remove((fi.Length, fi.LastWriteTime));
                                deletedMap.Remove(oldPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The file stays unmatched and is handled as a new file in the
                            // queueing pass.
                            HelperClass.Log("Processando arquivos", $"Aviso ao verificar arquivo movido {newFile}: {ex.Message}");
                        }
                    }
                }

                foreach (var kvp in deletedMap)
                {
                    result.DeletedFiles.Add(kvp.Key);
                    backupState.Files.TryRemove(kvp.Key, out _);
                }

                if (result.DeletedFiles.Count > 0)
                {
                    HelperClass.Log("Processando arquivos",
                        $"{result.DeletedFiles.Count} arquivo(s) detectado(s) como removido(s) do caminho anterior.");
                }
            }

            // Queues every non-moved file on a full backup, otherwise only those HasFileChanged
            // reports for their current size and timestamp. The lambdas run concurrently, hence
            // the Interlocked counters.
            await Parallel.ForEachAsync(
                allFiles.Where(f => !movedPaths.Contains(f)),
                new ParallelOptions
                {
                    CancellationToken = token,
                    MaxDegreeOfParallelism = Config.MaxParallelism
                },
                async (filePath, ct) =>
                {
                    try
                    {
                        // Enumerated paths were stripped of the prefix, so long ones need it again
                        // to be opened.
                        var fileInfo = new FileInfo(EnsureExtendedPathIfNeeded(filePath));
                        if (backupState.IsCurrentBackupFull || backupState.HasFileChanged(filePath, fileInfo.Length, fileInfo.LastWriteTime))
                        {
                            await channels.FilePaths.Writer.WriteAsync(
                                new FileData
                                {
                                    FilePath = filePath,
                                    Size = fileInfo.Length,
                                    LastModified = fileInfo.LastWriteTime
                                }, ct);
                            Interlocked.Increment(ref filesProcessed);
                        }
                        else
                        {
                            Interlocked.Increment(ref filesSkipped);
                        }
                    }
                    catch (Exception exError)
                    {
                        // A file failing here counts neither as processed nor as skipped.
                        channels.ErrorFiles.TryAdd(filePath, 0);
                        HelperClass.Log("Processando arquivos", $"Erro {filePath}: {exError.Message}");
                    }
                });

            result.FilesToProcess = filesProcessed;
            result.FilesSkipped = filesSkipped;

            HelperClass.Log("Processando arquivos",
                $"Varredura concluída: {allFiles.Count} total | {filesProcessed} a processar | {filesSkipped} inalterado(s) | {movedPaths.Count} movido(s) reaproveitado(s) | {result.DeletedFiles.Count} removido(s).");

            return result;
        }
        finally
        {
            // Completing the writer after an exception or cancellation too lets
            // StreamBlockSplitter's ReadAllAsync loop end instead of waiting for more paths.
            channels.FilePaths.Writer.TryComplete();
        }
    }
}
