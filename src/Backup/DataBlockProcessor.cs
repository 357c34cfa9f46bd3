/*
 * Turns raw file blocks into encrypted blobs: Run drains FileBlocks in parallel, and
 * ProcessSingleBlock hashes, gzips and AES-encrypts each block, then writes it to ProcessedBlocks.
 * The hash is taken from the plaintext, so equal content gets equal hashes even though each
 * encryption uses a fresh IV. Run completes ProcessedBlocks on exit, which is what lets the next
 * stage stop reading.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BriveVo.Classes;

namespace BriveVo.Backup
{
    public static class DataBlockProcessor
    {
        /// <summary>
        /// Blocks -> Compressed
        /// Compressed -> Encrypted blob
        /// </summary>
        public static async Task Run(Channels channels, string encryptionKey, CancellationToken token)
        {
            try
            {
                var options = new ParallelOptions
                {
                    CancellationToken = token,
                    MaxDegreeOfParallelism = Config.MaxParallelism
                };
                // Up to Config.MaxParallelism blocks run at once and finish in any order, so each
                // ProcessedBlock carries its own path and offset.
                await Parallel.ForEachAsync(channels.FileBlocks.Reader.ReadAllAsync(token), options, async (block, ct) =>
                {
                    await ProcessSingleBlock(block, channels, encryptionKey, ct);
                });
            }
            catch (OperationCanceledException)
            {
                // Expected exception when token is cancelled
            }
            catch (InvalidOperationException)
            {
                // Expected when channel is completed while consumer is processing
            }
            finally
            {
                // Runs in finally so the downstream reader ends even after cancellation or an
                // error; other exceptions still propagate once this runs.
                channels.ProcessedBlocks.Writer.TryComplete();
            }
        }

        public static async Task ProcessSingleBlock(BlockData block, Channels channels, string encryptionKey, CancellationToken token)
        {
            
            byte[] mainBlock = block.Data!;

            // Calculate hash before any processing (Deduplication)
            var hashBytes = SHA256.HashData(mainBlock);
            // Uppercase hex, 64 characters.
            string hashString = Convert.ToHexString(hashBytes);

            // Gzip content
            byte[] compressedData;
            using (var memoryStream = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its final data and trailer are
                // flushed into the memory stream.
                using (var gzipStream = new GZipStream(memoryStream, CompressionLevel.Optimal))
                {
                    await gzipStream.WriteAsync(mainBlock, token);
                }
                compressedData = memoryStream.ToArray();
            }

            // Encrypt
            byte[] encryptedData = EncryptData(compressedData, encryptionKey);

            // Awaits while ProcessedBlocks is full, so a slow consumer throttles this stage.
            await channels.ProcessedBlocks.Writer.WriteAsync(new ProcessedBlock
            {
                BlockHash = hashString,
                EncryptedData = encryptedData,
                OriginalFilePath = block.FilePath,
                Offset = block.Offset,
                Size = block.Size
                
            }, token);
        }

        private static byte[] EncryptData(byte[] data, string key)
        {
            using var aes = Aes.Create();
            // The key string is padded with spaces or cut to 32 characters, then UTF-8 encoded,
            // which for an ASCII key gives a 32-byte AES key.
            aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
            // A new random IV for every block, written as the first 16 bytes of the output so
            // decryption can read it back.
            aes.GenerateIV();

            using var ms = new MemoryStream();
            ms.Write(aes.IV, 0, aes.IV.Length);

            using var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(data, 0, data.Length);
            // Writes the padded last cipher block before the buffer is read.
            cs.FlushFinalBlock();

            return ms.ToArray();
        }
    }
}
