/*
 * Holds the three bounded channels that link the backup stages: file entries, raw blocks read from
 * files, and hashed, compressed, encrypted blocks. A shared set of failed paths sits alongside
 * them. All three use Wait mode, so a producer awaits while its channel is full, which caps how
 * many blocks sit in memory. DataBlockProcessor completes ProcessedBlocks when it finishes;
 * CompleteAll closes all three writers at once.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace BriveVo.Backup
{
    public class Channels
    {
        public Channel<FileData> FilePaths { get; }
        public Channel<BlockData> FileBlocks { get; }
        public Channel<ProcessedBlock> ProcessedBlocks { get; }
        /// <summary>
        /// Used as a concurrent set of failed paths; the byte value carries nothing.
        /// </summary>
        public ConcurrentDictionary<string, byte> ErrorFiles = new();

        /// <summary>
        /// blockCapacity bounds both block channels, so with the default of 5 at most five raw and
        /// five processed blocks wait in each queue. fileCapacity bounds only FilePaths.
        /// </summary>
        public Channels(int blockCapacity = 5, int fileCapacity = 100)
        {
            var fileOptions = new BoundedChannelOptions(fileCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleWriter = false,
                SingleReader = false
            };
            FilePaths = Channel.CreateBounded<FileData>(fileOptions);

            var blockOptions = new BoundedChannelOptions(blockCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleWriter = false,
                SingleReader = false
            };
            FileBlocks = Channel.CreateBounded<BlockData>(blockOptions);

            var processedOptions = new BoundedChannelOptions(blockCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleWriter = false,
                SingleReader = false
            };
            ProcessedBlocks = Channel.CreateBounded<ProcessedBlock>(processedOptions);
        }

        public static readonly int DefaultChannelCapacity = 5;

        /// <summary>
        /// TryComplete returns false instead of throwing on an already completed writer, so this
        /// can follow stages that closed their own output. Readers still drain queued items before
        /// they end.
        /// </summary>
        public void CompleteAll()
        {
            FilePaths.Writer.TryComplete();
            FileBlocks.Writer.TryComplete();
            ProcessedBlocks.Writer.TryComplete();
        }
    }

    // Data Carriers

    public class FileData
    {
        public required string FilePath { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }

    /// <summary>
    /// Offset and Size are copied unchanged into the ProcessedBlock built from this block.
    /// </summary>
    public class BlockData
    {
        public required string FilePath { get; set; }
        public required byte[] Data { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }
        public bool IsLastBlock { get; set; }
    }

    /// <summary>
    /// BlockHash is the uppercase hex SHA-256 of the uncompressed data. EncryptedData is the IV
    /// followed by the AES ciphertext of the gzipped block.
    /// </summary>
    public class ProcessedBlock
    {
        public required string BlockHash { get; set; }
        public required byte[] EncryptedData { get; set; }
        public required string OriginalFilePath { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }
    }
}
