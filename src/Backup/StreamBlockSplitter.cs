/*
 * Reads each queued file in fixed-size chunks and writes them as BlockData items to the FileBlocks
 * channel, handling several files at once. Run drains the FilePaths channel filled by
 * FileEnumerationProcess and completes FileBlocks when it ends. A file is read from its snapshot
 * copy when a provider is active, otherwise from its live path.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BriveVo.Classes;

namespace BriveVo.Backup;

public static class StreamBlockSplitter
{
    /// <summary>
    /// Shared by all calls and reset at each Run start; it only numbers files for throttled
    /// logging.
    /// </summary>
    private static int _fileCount = 0;

    public static async Task Run(
        Channels channels,
        int blockSize,
        Action<long> incrementSize,
        ISnapshotProvider? snapshotProvider,
        CancellationToken token)
    {
        _fileCount = 0;
        
        // Cancellation and InvalidOperationException end the stage quietly; other exceptions
        // propagate, and FileBlocks is completed either way.
        try
        {
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = Config.MaxParallelism
            };

            await Parallel.ForEachAsync(
                channels.FilePaths.Reader.ReadAllAsync(token),
                parallelOptions,
                async (fileData, ct) =>
                {
                    await ProcessSingleFile(fileData, channels, blockSize, incrementSize, snapshotProvider, ct);
                });
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
        finally
        {
            channels.FileBlocks.Writer.TryComplete();
        }
    }

    public static async Task ProcessSingleFile(
        FileData fileData,
        Channels channels,
        int blockSize,
        Action<long> incrementSize,
        ISnapshotProvider? snapshotProvider,
        CancellationToken token)
    {
        try
        {
            int currentFileNum = Interlocked.Increment(ref _fileCount);
            // Logs the first 25 files, every 20th after that, and any file over 50 MiB: file 40 is
            // logged, a 10 MB file 41 is not.
            if (currentFileNum <= 25 || currentFileNum % 20 == 0 || fileData.Size > 50 * 1024 * 1024)
            {
                HelperClass.Log("Processando arquivos", 
                    $"[DIVISÃO EM BLOCOS #{currentFileNum}] {Path.GetFileName(fileData.FilePath)} ({HelperClass.FormatBytes(fileData.Size)})");
            }

            string readPath = snapshotProvider != null && snapshotProvider.IsActive 
                ? snapshotProvider.GetSnapshotFilePath(fileData.FilePath)
                : fileData.FilePath;

            FileStream fs;
            // If the snapshot copy fails to open, the live file is opened instead; with no
            // snapshot path the error reaches the outer handler.
            try
            {
                fs = new FileStream(readPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch when (readPath != fileData.FilePath)
            {
                fs = new FileStream(fileData.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }

            using (fs)
            {
                // The rented array may exceed blockSize, so reads are capped at blockSize, and
                // each block gets its own copy because the pooled array is returned.
                var buffer = ArrayPool<byte>.Shared.Rent(blockSize);
                long offset = 0;

                try
                {
                    int bytesRead;
                    while ((bytesRead = await fs.ReadAsync(buffer.AsMemory(0, blockSize), token)) > 0)
                    {
                        var blockData = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, blockData, 0, bytesRead);

                        // A short read marks the final block: a 10 MiB file with 4 MiB blocks
                        // gives 4, 4 and 2 MiB at offsets 0, 4 and 8 MiB, only the last flagged.
                        // An empty file yields no blocks.
                        bool isLast = bytesRead < blockSize;

                        await channels.FileBlocks.Writer.WriteAsync(new BlockData
                        {
                            FilePath = fileData.FilePath,
                            Data = blockData,
                            Offset = offset,
                            Size = bytesRead,
                            IsLastBlock = isLast
                        }, token);

                        offset += bytesRead;
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }

            // Adds the size recorded at enumeration, not the bytes read.
            incrementSize(fileData.Size);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidOperationException and not SemMemoriaCustomException)
        {
            // The file is recorded and skipped while others continue; cancellation,
            // InvalidOperationException (including a closed channel) and SemMemoriaCustomException
            // propagate to Run.
            channels.ErrorFiles.TryAdd(fileData.FilePath, 0);
            HelperClass.Log("StreamBlockSplitter", $"Erro ao ler arquivo {fileData.FilePath}: {ex.Message}");
        }
    }
}
