/*
 * Tracks backup state for one routine: for each path it holds size, modification time, version and
 * blocks, plus a set of block hashes already stored. LoadAsync reads the prior state from the
 * constructor path. It rebuilds the hash set from that state and a local JSON cache, then swaps in
 * a location fetched from the API, which SaveAsync writes to, so LoadAsync must run before
 * SaveAsync. In between, HasFileChanged decides what needs backing up, UpdateFile and
 * UpdateFileBlocks record results, and DetectAndPurgeDeletedFiles drops paths no longer on disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BriveVo.Classes;

namespace BriveVo.Backup
{
    /// <summary>
    /// stateFilePath is only the location LoadAsync reads from. rotinaId selects both the API
    /// endpoint and the local cache file name.
    /// </summary>
    public class BackupState(string stateFilePath, int rotinaId)
    {
        public readonly int RotinaId = rotinaId;
        private string StateFilePath { get; set; } = stateFilePath;
        public DateTime LastBackupTime { get; private set; } = DateTime.MinValue;
        public int LastBackupVersion { get; private set; }
        public int CurrentBackupVersion { get; private set; }
        /// <summary>
        /// Starts true, so a state that was never loaded, or failed to load, makes HasFileChanged
        /// report every file as changed. Only a successful load clears it.
        /// </summary>
        public bool IsCurrentBackupFull { get; private set; } = true;
        public ConcurrentDictionary<string, FileState> Files { get; private set; } = new();
        /// <summary>
        /// Used as a set: values are ignored, and keys compare case-insensitively, so upper- and
        /// lowercase hex forms of a hash match.
        /// </summary>
        public ConcurrentDictionary<string, byte> KnownBlockHashes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public async Task LoadAsync()
        {
            // With a null path the saved state is skipped, and only the local cache and the API
            // location are loaded.
            if (StateFilePath != null)
            {
                try
                {
                    var loadedState = await HelperClass.GetFilesToBackup<BackupStateData>(StateFilePath);
                    // A null result is turned into an exception so it takes the same reset path as
                    // a read failure.
                    if (loadedState == null) throw new Exception();

                    LastBackupTime = loadedState.LastBackupTime;
                    LastBackupVersion = loadedState.LastBackupVersion;
                    Files = new ConcurrentDictionary<string, FileState>(loadedState.Files) ?? new ConcurrentDictionary<string, FileState>();
                    // Example: a saved state at version 4 makes this run version 5, and clearing
                    // IsCurrentBackupFull lets unchanged files be skipped.
                    CurrentBackupVersion = LastBackupVersion + 1;
                    IsCurrentBackupFull = false;

                    // Rebuilds the hash set from every saved block so blocks stored in earlier
                    // runs are recognised.
                    KnownBlockHashes.Clear();
                    foreach (var fileState in Files.Values)
                    {
                        if (fileState.Blocks != null)
                        {
                            foreach (var block in fileState.Blocks)
                            {
                                if (!string.IsNullOrWhiteSpace(block.Hash))
                                    KnownBlockHashes.TryAdd(block.Hash, 0);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // CurrentBackupVersion and IsCurrentBackupFull are left as they were, which on
                    // a fresh instance is 0 and true, so the run becomes a full backup.
                    LastBackupTime = DateTime.MinValue;
                    LastBackupVersion = 0;
                    Files = new ConcurrentDictionary<string, FileState>();
                    KnownBlockHashes.Clear();
                }
            }
            // Runs on every branch, after the clear, so cached hashes are merged on top of those
            // taken from the state.
            LoadLocalBlockCache();
            // From here on StateFilePath is the location returned by the API, not the constructor
            // value. A failed request throws out of LoadAsync because this call sits outside the
            // try.
            StateFilePath = await GetStatePutUrl(RotinaId);
        }

        public async Task SaveAsync()
        {
            try
            {
                LastBackupTime = DateTime.Now;
                // Commits the run's version number; the next LoadAsync of this saved state will
                // start at this value plus one.
                LastBackupVersion = CurrentBackupVersion;
                var stateData = new BackupStateData
                {
                    LastBackupTime = LastBackupTime,
                    LastBackupVersion = LastBackupVersion,
                    Files = Files.ToDictionary(k => k.Key, v => v.Value)
                };
                // The state is uploaded before the local cache is written, so a failed upload also
                // skips the cache save. The error only goes to the console and is not rethrown.
                await HelperClass.PutFilesBackup(StateFilePath, JsonSerializer.Serialize(stateData, HelperClass.write_indented));
                SaveLocalBlockCache();
                Console.WriteLine($"Saved backup state to {StateFilePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving backup state: {ex.Message}");
            }
        }
        /// <summary>
        /// Records a file as backed up in the current version. A new path gets the given blocks, or
        /// an empty list. An existing entry keeps its old blocks unless a non-empty list is passed,
        /// so metadata-only updates don't erase them. Block hashes are not added to
        /// KnownBlockHashes here.
        /// </summary>
        public void UpdateFile(string filePath, long fileSize, DateTime lastModified, string? fileId = null,List<BackendUploader.BlockInfo>? blocks = null)
        {
            // Use provided fileId or calculate it
            string fid = !string.IsNullOrEmpty(fileId) ? fileId : FileIdHelper.GetFileId(filePath);
            
            Files.AddOrUpdate(
                filePath,
                _ => new FileState
                {
                    FileId = fid,
                    Size = fileSize,
                    LastModified = lastModified,
                    LastBackupVersion = CurrentBackupVersion,
                    Blocks = blocks ?? new List<BackendUploader.BlockInfo>()
                },
                (_, existing) =>
                {
                    // Update FileId for renamed files (same FileId, different path)
                    if (!string.IsNullOrEmpty(fid))
                    {
                        // When fid is empty the previously stored id is kept.
                        existing.FileId = fid;
                    }
                    existing.Size = fileSize;
                    existing.LastModified = lastModified;
                    existing.LastBackupVersion = CurrentBackupVersion;
                    if (blocks != null && blocks.Count > 0)
                    {
                        existing.Blocks = blocks;
                    }
                    return existing;
                });
        }

        /// <summary>
        /// Acts only on a path already present in Files, so UpdateFile must come first; unknown
        /// paths are ignored silently. Blank hashes are not registered.
        /// </summary>
        public void UpdateFileBlocks(string filePath, List<BackendUploader.BlockInfo> blocks)
        {
            if (Files.TryGetValue(filePath, out var fileState))
            {
                fileState.Blocks = blocks;
                foreach (var block in blocks)
                {
                    if (!string.IsNullOrWhiteSpace(block.Hash))
                    {
                        KnownBlockHashes.TryAdd(block.Hash, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Example: the stored size is 1000 and the stored time 10:00. A call with 1000 and 09:00
        /// returns false, since only a newer time or any size difference counts.
        /// </summary>
        public bool HasFileChanged(string filePath, long fileSize, DateTime lastModified)
        {
            // Force backup if this is a full backup
            if (IsCurrentBackupFull)
                return true;

            // If file is not in state, it's definitely been modified/added
            if (!Files.TryGetValue(filePath, out var fileState))
                return true;

            // Check if file has been modified after last backup
            if (lastModified > fileState.LastModified)
                return true;

            // Also check if file size has changed
            if (fileSize != fileState.Size)
                return true;

            return false;
        }

        public List<string> DetectAndPurgeDeletedFiles(IEnumerable<string> currentDiskFiles)
        {
            // Comparison ignores case, so a stored key that differs from a disk path only by case
            // is kept.
            var diskFilesSet = new HashSet<string>(currentDiskFiles, StringComparer.OrdinalIgnoreCase);
            // ToList materialises the keys before any removal, so the dictionary is not modified
            // while the query runs.
            var deletedFiles = Files.Keys.Where(k => !diskFilesSet.Contains(k)).ToList();
            foreach (var deleted in deletedFiles)
            {
                Files.TryRemove(deleted, out _);
            }
            return deletedFiles;
        }

        private string GetLocalBlockCachePath()
        {
            // One cache file per routine under Config.Root.
            return Path.Combine(Config.Root, $"rotina_{RotinaId}_blocks.json");
        }

        /// <summary>
        /// Any read or parse failure is swallowed, leaving the set as built from the loaded state.
        /// </summary>
        private void LoadLocalBlockCache()
        {
            try
            {
                string path = GetLocalBlockCachePath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var hashes = JsonSerializer.Deserialize<List<string>>(json);
                    if (hashes != null)
                    {
                        foreach (var hash in hashes)
                        {
                            if (!string.IsNullOrWhiteSpace(hash))
                            {
                                KnownBlockHashes.TryAdd(hash, 0);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes every known hash as a JSON array of strings; failures are ignored.
        /// </summary>
        private void SaveLocalBlockCache()
        {
            try
            {
                string path = GetLocalBlockCachePath();
                var hashes = KnownBlockHashes.Keys.ToList();
                File.WriteAllText(path, JsonSerializer.Serialize(hashes));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the response body as the state location; a non-success status throws.
        /// </summary>
        public static async Task<string> GetStatePutUrl(int rotinaId)
        {
            var response = await App.HttpClientInstance
                .GetAsync($"agente/{App.Maquina_UUID}/backupstate/{rotinaId}");
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Erro ao pegar rotinas da API");
            }
            return await response.Content.ReadAsStringAsync();
        }
    }

    public class BackupStateData
    {
        public DateTime LastBackupTime { get; set; }
        public int LastBackupVersion { get; set; }
        public Dictionary<string, FileState> Files { get; set; } = new();
    }

    public class FileState
    {
        public string FileId { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public int LastBackupVersion { get; set; }
        public List<BackendUploader.BlockInfo> Blocks { get; set; } = new();
    }
}
