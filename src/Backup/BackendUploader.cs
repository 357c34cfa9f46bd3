/*
 * Uploads backup blocks read from a channel, skipping blocks whose content is already stored, and
 * records which blocks make up each source file. RunStreaming consumes processed blocks in
 * parallel. For each block it first checks the hashes the backup state already knows; otherwise it
 * asks GetOrFetchBlockUrl for an upload URL, and that method serializes API requests and caches
 * every URL returned. UploadBlock then sends the data with retries. Each block that ends up stored
 * or reused goes through RegisterBlock into a shared per-file list, which is copied, written into
 * the backup state and cleared at the end. All state is static and reset when a run starts, so
 * runs must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BriveVo.Classes;

namespace BriveVo.Backup
{
    /// <summary>
    /// Upload targets returned by the URL callback: Blocks maps a block hash to its upload URL, and
    /// Manifest is kept as the run's manifest URL.
    /// </summary>
    public class UploadUrls
    {
        public required string Manifest { get; set; }
        public required Dictionary<string, string> Blocks { get; set; }
    }


    public static class BackendUploader
    {
        /// <summary>
        /// Locates one stored block inside its original file: Hash identifies the content, and
        /// Offset and Size give its byte range.
        /// </summary>
        public class BlockInfo
        {
            public required string Hash { get; set; }
            public long Offset { get; set; }
            public long Size { get; set; }
        }

        /// <summary>
        /// Files maps each file path to its block list, and DeletedFiles lists paths that were
        /// removed.
        /// </summary>
        public class ManifestData
        {
            public long Size { get; set; } // Tamanho total do backup representado
            public DateTime BackupTime { get; set; }
            public Dictionary<string, List<BlockInfo>> Files { get; set; } = new();
            public List<string> DeletedFiles { get; set; } = new();
        }

        // ConcurrentDictionary: cada bloco é registrado via RegisterBlock, possivelmente em paralelo (Parallel)
        private static readonly ConcurrentDictionary<string, List<BlockInfo>> _fileBlocks = new();
        /// <summary>
        /// Maps a block hash to its upload URL and is filled from every callback response, so a
        /// later block whose hash was already returned needs no request; a blank value is treated
        /// as a block that is already stored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _cachedUrls = new();
        /// <summary>
        /// Lets only one URL request run at a time, so parallel workers do not each call the API.
        /// </summary>
        private static readonly SemaphoreSlim _urlFetchLock = new(1, 1);
        /// <summary>
        /// Overwritten by each URL response, so it holds the manifest URL from the latest request
        /// and stays null when no block needed a URL.
        /// </summary>
        private static string? _manifestUrl;
        private static UploaderMetrics _metrics = new UploaderMetrics();
        /// <summary>
        /// Shared by both log helpers, so throttling counts dedup and upload events together.
        /// </summary>
        private static int _logCount = 0;

        public static string? ManifestUrl => _manifestUrl;
        public static UploaderMetrics GetLastMetrics() => _metrics;

        /// <summary>
        /// The counters are fields rather than properties so Interlocked can update them by
        /// reference from the parallel workers.
        /// </summary>
        public class UploaderMetrics
        {
            public long DedupBlocks;
            public long UploadedBlocks;
            public long DedupBytes;
            public long UploadedBytes;

            public long TotalBlocks => DedupBlocks + UploadedBlocks;
            public long TotalBytes => DedupBytes + UploadedBytes;
        }

        // Fase 2 do pipeline em streaming: consome blocos processados e
        // devolve os blocos de cada arquivo depois que TODOS os uploads terminaram.
        internal static async Task<Dictionary<string, List<BlockInfo>>> RunStreaming(
            Channels channels,
            Func<List<string>, Task<UploadUrls>> getUploadUrlsFunc,
            BackupState backupState,
            CancellationToken token)
        {
            // Resetting the static state here keeps runs apart; without it, blocks and URLs from a
            // previous run would leak into this run's file lists.
            _fileBlocks.Clear();
            _cachedUrls.Clear();
            _manifestUrl = null;
            _metrics = new UploaderMetrics();
            _logCount = 0;

            // The linked source lets a failing block cancel the remaining workers while still
            // honouring the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);

            var parallelOptions = new ParallelOptions { CancellationToken = cts.Token, MaxDegreeOfParallelism = Classes.Config.MaxParallelism };
            try
            {
                await Parallel.ForEachAsync(channels.ProcessedBlocks.Reader.ReadAllAsync(cts.Token), parallelOptions, async (block, ct) =>
                {
                    try
                    {
                        // A hash the backup state already knows needs no URL request and no
                        // upload; the block is only recorded for its file.
                        if (backupState.KnownBlockHashes.ContainsKey(block.BlockHash))
                        {
                            Interlocked.Increment(ref _metrics.DedupBlocks);
                            Interlocked.Add(ref _metrics.DedupBytes, block.Size);
                            RegisterBlock(block);
                            LogDedup(block, "Local");
                            return;
                        }

                        var blockUrl = await GetOrFetchBlockUrl(block.BlockHash, getUploadUrlsFunc, ct);

                        // A missing or blank URL is taken to mean the block is already stored
                        // remotely. The hash is remembered so later blocks with the same content
                        // skip the request too.
                        if (string.IsNullOrWhiteSpace(blockUrl))
                        {
                            backupState.KnownBlockHashes.TryAdd(block.BlockHash, 0);
                            Interlocked.Increment(ref _metrics.DedupBlocks);
                            Interlocked.Add(ref _metrics.DedupBytes, block.Size);
                            RegisterBlock(block);
                            LogDedup(block, "Nuvem");
                            return;
                        }

                        // UploadBlock registers the block itself after a successful try, which is
                        // why no RegisterBlock call follows here.
                        await UploadBlock(block, blockUrl, backupState, ct);
                        Interlocked.Increment(ref _metrics.UploadedBlocks);
                        Interlocked.Add(ref _metrics.UploadedBytes, block.Size);
                        LogUpload(block);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Um bloco falhar cancela a fase de upload — nunca seguimos com
                        // um conjunto parcial de URLs, que geraria versão de manifesto errada.
                        cts.Cancel();
                        throw;
                    }
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Caller cancellation propagates unchanged. A block failure also leaves the
                // method, because nothing catches it, so the backup state below is only updated
                // after the whole channel was handled.
                throw;
            }

            // Snapshot dos caminhos de arquivo para os chamadores.
            var filePaths = new Dictionary<string, List<BlockInfo>>(_fileBlocks);

            // Each file that still exists gets its current length, write time and id stored with
            // its block list; files that vanished or throw are skipped silently.
            foreach (var (path, blocks) in filePaths)
            {
                try
                {
                    var info = new FileInfo(path);
                    if (info.Exists)
                    {
                        var fileId = FileIdHelper.GetFileId(path);
                        backupState.UpdateFile(path, info.Length, info.LastWriteTime, fileId, blocks);
                    }
                }
                catch { }
            }
            // The returned dictionary is a separate copy, so clearing the static maps here does
            // not empty what the caller receives.
            _fileBlocks.Clear();
            _cachedUrls.Clear();
            return filePaths;
        }

        private static void LogDedup(ProcessedBlock block, string origem)
        {
            // Logs the first 25 events and then only every 20th, so counts 1 to 25, 40, 60, 80 and
            // so on are printed.
            int count = Interlocked.Increment(ref _logCount);
            if (count <= 25 || count % 20 == 0)
            {
                 string shortHash = block.BlockHash.Length >= 8 ? block.BlockHash.Substring(0, 8) : block.BlockHash;
                 HelperClass.Log("Backup - Streaming", $"[DEDUP {origem.ToUpper()}] Bloco #{shortHash}... ({HelperClass.FormatBytes(block.Size)}) reaproveitado. Upload ignorado.");
            }
        }

        private static void LogUpload(ProcessedBlock block)
        {
            int count = Interlocked.Increment(ref _logCount);
            if (count <= 25 || count % 20 == 0)
            {
                 string shortHash = block.BlockHash.Length >= 8 ? block.BlockHash.Substring(0, 8) : block.BlockHash;
                 HelperClass.Log("Backup - Streaming", $"[UPLOAD] Bloco #{shortHash}... ({HelperClass.FormatBytes(block.Size)}) enviado com sucesso.");
            }
        }

        /// <summary>
        /// Uses double-checked locking. The cache is read without the lock, then read again under
        /// it, because another worker may have fetched this hash while this one waited. Each
        /// request carries only the current hash, but every URL in the response is cached. Returns
        /// null when the response has no entry for the hash.
        /// </summary>
        private static async Task<string?> GetOrFetchBlockUrl(string hash, Func<List<string>, Task<UploadUrls>> getUploadUrlsFunc, CancellationToken ct)
        {
            // Tentativa sem trava (caminho rápido: bloco já processado)
            if (_cachedUrls.TryGetValue(hash, out var blockUrl))
                return blockUrl;

            await _urlFetchLock.WaitAsync(ct);
            try
            {
                // Checa se outra thread pegou enquanto esperava a fila de trava
                if (_cachedUrls.TryGetValue(hash, out blockUrl))
                    return blockUrl;

                // Busca um lote OTIMIZADO: passamos apenas o hash atual para acelerar a resposta da API
                // Outras threads irão recuperar as demais urls quando obtiverem o lock
                var batch = new List<string> { hash };
                var urls = await getUploadUrlsFunc(batch);
                // Each response replaces the manifest URL, so the last request of the run decides
                // the final value.
                _manifestUrl = urls.Manifest;

                foreach(var kvp in urls.Blocks)
                {
                    _cachedUrls[kvp.Key] = kvp.Value;
                }

                if(_cachedUrls.TryGetValue(hash, out blockUrl))
                    return blockUrl;

                return null;
            }
            finally
            {
                _urlFetchLock.Release();
            }
        }

        /// <summary>
        /// Tries the PUT up to TentativaUploadBloco times, waiting SegundosEntreBackupBloco seconds
        /// between tries. With 3 tries, failures on tries 1 and 2 are retried after the delay, and
        /// a failure on try 3 throws MuitasTentativasCustomException wrapping the last error.
        /// </summary>
        private static async Task UploadBlock(ProcessedBlock block, string blockUrl, BackupState backupState, CancellationToken token)
        {
            for (int t = 1; t <= BackupClass.TentativaUploadBloco; t++)
            {
                try
                {
                    await HelperClass.PutFilesBackup(blockUrl, block.EncryptedData, token);
                    // Recording the hash right after the PUT lets later blocks with the same
                    // content in this run take the local dedup path.
                    backupState.KnownBlockHashes.TryAdd(block.BlockHash, 0); 
                    break;
                }
                // Only the run's own cancellation ends the tries; an HTTP time-out is a failed try.
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    if (t == BackupClass.TentativaUploadBloco)
                        throw new MuitasTentativasCustomException("Erro ao subir bloco " + block.BlockHash, ex);
                    // The delay takes the token, so a cancelled run does not sit out the wait.
                    await Task.Delay(TimeSpan.FromSeconds(BackupClass.SegundosEntreBackupBloco), token);
                }
            }

            RegisterBlock(block);
        }

        /// <summary>
        /// Adds the block to its file's list. The update branch locks the list because the
        /// dictionary does not synchronize access to the list it holds. A block with the same
        /// offset and hash already present is skipped, so a block reported twice appears once.
        /// Lists keep arrival order, not offset order.
        /// </summary>
        private static void RegisterBlock(ProcessedBlock block)
        {
            _fileBlocks.AddOrUpdate(
                block.OriginalFilePath,
                _ => new List<BlockInfo> { new BlockInfo { Hash = block.BlockHash, Offset = block.Offset, Size = block.Size } },
                (_, list) =>
                {
                    lock (list)
                    {
                        if (!list.Any(b => b.Offset == block.Offset && b.Hash == block.BlockHash))
                        {
                            list.Add(new BlockInfo { Hash = block.BlockHash, Offset = block.Offset, Size = block.Size });
                        }
                    }
                    return list;
                });
        }
    }
}
