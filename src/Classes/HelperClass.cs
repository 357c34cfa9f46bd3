/*
 * Provides shared static helpers: gzip-compressed JSON serialization, a logger, byte-size
 * formatting, and HTTP helpers that fetch and upload backup payloads. Each log entry goes to the
 * console, to a daily log file and to a per-run file, and then either to IPC clients (in service
 * mode) or to the UI callbacks. Fetched payloads can be decrypted by DecryptStream, which expects
 * a 16-byte IV prefix followed by AES-CBC ciphertext of gzipped JSON. The host must assign OnUiLog
 * and OnUiMessageBox before any UI output appears; until then, outside service mode, Log reaches
 * only the console and the files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using BriveVo.Classes.IPC;
using BriveVo.Classes.Platform;
using BriveVo.Classes.Logging;

namespace BriveVo.Classes
{
    internal class HelperClass
    {
        /// <summary>
        /// Used for every deserialization in this class, so JSON property names match C# properties
        /// regardless of case.
        /// </summary>
        public static readonly JsonSerializerOptions case_insensitive = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Preserve writes $id/$ref metadata so that object graphs with cycles serialize instead of
        /// throwing; readers of CompressJson output need matching reference handling to rebuild the
        /// graph.
        /// </summary>
        public static readonly JsonSerializerOptions preserve_cycles = new() { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.Preserve };
        public static readonly JsonSerializerOptions write_indented = new() { WriteIndented = true };

        /// <summary>
        /// Serializes with preserve_cycles, UTF-8 encodes the text and gzips it into memory. The
        /// inner using block closes the GZipStream before ToArray, which flushes the gzip footer;
        /// reading the array while the stream is still open would return truncated data.
        /// </summary>
        public static byte[] CompressJson<T>(T data)
        {
            string json = JsonSerializer.Serialize(data, preserve_cycles);
            using var ms = new MemoryStream();
            using (var gzip = new GZipStream(ms, CompressionMode.Compress))
            {
                var jsonBytes = Encoding.UTF8.GetBytes(json);
                gzip.Write(jsonBytes, 0, jsonBytes.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Hooks set by the UI host. Log calls them only outside service mode and swallows any
        /// exception they throw.
        /// </summary>
        public static Action<string>? OnUiLog { get; set; }
        public static Action<string, string>? OnUiMessageBox { get; set; }

        /// <summary>
        /// Serializes file appends from concurrent Log calls within this process; writers in other
        /// processes are handled by FileShare.ReadWrite and the retry loop in SafeAppendToFile.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Resolves the platform log folder on every access and tries to create it. Creation
        /// failures are ignored, so the returned path may not exist.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                string path = PlatformProvider.Current.GetLogsDirectory();
                try { Directory.CreateDirectory(path); } catch { }
                return path;
            }
        }

        /// <summary>
        /// Makes up to three attempts. An IOException, such as a lock held by another writer, waits
        /// 15 ms and retries; any other exception stops at once; a successful write breaks out.
        /// After three IOExceptions the entry is dropped without any error.
        /// </summary>
        private static void SafeAppendToFile(string filePath, string text)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string? dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    using (var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8)) { sw.WriteLine(text); break; }
                }
                catch (IOException) { Thread.Sleep(15); }
                catch { break; }
            }
        }

        /// <summary>
        /// Sanitizes the message first, then takes the explicit nivel or a level inferred from the
        /// method, message and box title. Exception details are appended afterwards. Failures in
        /// the file, IPC and UI sinks are each swallowed, so one failing sink does not skip the
        /// others.
        /// </summary>
        public static void Log(string metodo, string mensagem, string? boxMessage = null, string? boxTitle = null, bool writeFile = true, bool logAgente = true, LogLevel? nivel = null, Exception? exception = null, bool showSnackBar = false)
        {
            mensagem = LogSanitizer.Sanitize(mensagem);
            string levelStr = (nivel ?? LogLevelExtensions.InferLevel(metodo, mensagem, boxTitle)).ToStandardString();

            if (exception != null)
            {
                // This is appended after the sanitize step, so the exception message and stack
                // trace do not pass through LogSanitizer.
                mensagem += $" | Exceção: [{exception.GetType().Name}] {exception.Message}\nStackTrace: {exception.StackTrace}";
            }

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            int pid = Environment.ProcessId;
            // Stays -1 when the session id cannot be read, so every entry still carries a session
            // field.
            int sessionId = -1;
            try { sessionId = Process.GetCurrentProcess().SessionId; } catch { }
            // With pid 4120 and session 1 the entry reads "[<timestamp>] [PID:4120:Sess1] [metodo]
            // message".
            string logEntry = $"[{timestamp}] [PID:{pid}:Sess{sessionId}] [{metodo}] {mensagem}";

            Console.WriteLine(logEntry);

            if (writeFile)
            {
                lock (_logLock)
                {
                    try
                    {
                        string dir = LogDirectory;
                        // One file per local day. The date is read again here, so an entry whose
                        // timestamp was taken just before midnight can land in the next day's
                        // file.
                        string filePath = Path.Combine(dir, $"zaltato_{DateTime.Now:yyyyMMdd}.log");
                        SafeAppendToFile(filePath, logEntry);
                        
                        // Requests regeneration of the HTML log for the same day key used in the
                        // file name.
                        HtmlLogGenerator.RequestDebouncedUpdate(DateTime.Now.ToString("yyyyMMdd"));
                        
                        // Rotação assíncrona de retenção (30 dias)
                        Task.Run(() => LogRetentionManager.RunRetentionCheck(dir, 30));
                    }
                    catch { }

                    // Backwards compatibility: write to Root\Zaltato_log
                    try
                    {
                        // Also writes a copy to a per-run text file under Config.Root, named from
                        // App.StartTime, so all entries of one process run share one file. Its own
                        // try block lets it run even when the daily-file write above failed.
                        string appsLogDir = Path.Combine(Config.Root, "Zaltato_log");
                        SafeAppendToFile(Path.Combine(appsLogDir, $"{App.StartTime:yyyyMMdd_HHmmss}.txt"), logEntry);
                    }
                    catch { }
                }
            }

            // Service mode has no UI, so the entry is pushed to IPC clients as a LogEntryDto and
            // the box arguments are ignored. A toast is sent only when showSnackBar is true.
            if (App.IsServiceMode)
            {
                try
                {
                    var dto = new LogEntryDto
                    {
                        Timestamp = DateTime.Now,
                        Metodo = metodo,
                        Mensagem = mensagem,
                        Nivel = levelStr
                    };
                    IpcServer.Instance.BroadcastEvent(IpcMessageType.EventLogAppended, dto);
                    if (showSnackBar)
                    {
                        IpcServer.Instance.BroadcastEvent(IpcMessageType.EventToastNotification, new ToastNotificationDto { Titulo = metodo, Mensagem = mensagem });
                    }
                }
                catch { }
            }
            else
            {
                try
                {
                    // When logAgente is false the entry stays out of the UI log feed, but a
                    // message box can still be shown.
                    if (logAgente && OnUiLog != null)
                    {
                        OnUiLog.Invoke($"[{DateTime.Now:HH:mm:ss}] [{levelStr}] [{metodo}] {mensagem}\n");
                    }

                    if (App.IsServiceMode == false)
                    {
                    // A box appears when either box argument is given. A missing title falls back
                    // to "Erro" and missing text to the message; for example, LogError("X",
                    // "failed") shows "failed" under "Erro", with any exception details appended.
                    if (boxTitle != null || boxMessage != null)
                    {
                        if (OnUiMessageBox != null)
                        {
                            OnUiMessageBox.Invoke(boxTitle ?? "Erro", boxMessage ?? mensagem);
                        }
                        // Message box is not shown in Service mode (SYSTEM)
                    }
                    }
                }
                catch { }
            }
        }

        // Métodos auxiliares fortemente tipados para gerar os logs estruturados padrão
        public static void LogInfo(string metodo, string mensagem) => Log(metodo, mensagem, nivel: LogLevel.Info);
        public static void LogWarning(string metodo, string mensagem) => Log(metodo, mensagem, nivel: LogLevel.Warning);
        public static void LogSuccess(string metodo, string mensagem) => Log(metodo, mensagem, nivel: LogLevel.Success);
        public static void LogAudit(string metodo, string mensagem) => Log(metodo, mensagem, nivel: LogLevel.Audit);
        public static void LogDebug(string metodo, string mensagem) => Log(metodo, mensagem, nivel: LogLevel.Debug);
        /// <summary>
        /// Always passes a non-null box title, as LogCritical does, so outside service mode both
        /// raise a message box whenever OnUiMessageBox is set.
        /// </summary>
        public static void LogError(string metodo, string mensagem, Exception? ex = null, string? boxMessage = null, string? boxTitle = null) =>
            Log(metodo, mensagem, boxMessage, boxTitle ?? "Erro", nivel: LogLevel.Error, exception: ex);
        public static void LogCritical(string metodo, string mensagem, Exception? ex = null) =>
            Log(metodo, mensagem, nivel: LogLevel.Critical, boxTitle: "Erro Crítico", exception: ex);

        public static string EnsureHtmlLogUpdated(string? dateStr = null) => HtmlLogGenerator.EnsureHtmlUpdated(dateStr);

        /// <summary>
        /// Uses 1024-based units with two decimals: 1536 gives "1.50 KB" and 1023 gives "1023 B".
        /// The decimal separator follows the current culture, and negative values fall through to
        /// the byte branch.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            const long Kb = 1024;
            const long Mb = Kb * 1024;
            const long Gb = Mb * 1024;

            return bytes switch
            {
                >= Gb => $"{(double)bytes / Gb:F2} GB",
                >= Mb => $"{(double)bytes / Mb:F2} MB",
                >= Kb => $"{(double)bytes / Kb:F2} KB",
                _ => $"{bytes} B",
            };
        }

        /// <summary>
        /// Reads from position 0. The first 16 bytes are the IV and the rest is AES-CBC/PKCS7
        /// ciphertext, keyed by the SHA-256 hash of the UTF-8 id (32 bytes, so AES-256). A stream
        /// shorter than 16 bytes throws. A wrong id or corrupt data can make padding removal,
        /// gunzip or JSON parsing throw.
        /// </summary>
        public static async Task<T?> DecryptStream<T>(MemoryStream encryptedStream, string id)
        {
            var keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(id));

            encryptedStream.Position = 0;
            var ivBytes = new byte[16]; // AES block size
            if (encryptedStream.Read(ivBytes, 0, ivBytes.Length) < ivBytes.Length)
            {
                throw new Exception("Failed to read IV from the stream.");
            }

            using var aes = Aes.Create();
            aes.Key = keyBytes;
            aes.IV = ivBytes;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            var decryptedMemoryStream = new MemoryStream();

            // Disposing the CryptoStream also disposes encryptedStream, so the caller cannot reuse
            // that stream afterwards.
            using (var cryptoStream = new CryptoStream(encryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
            {
                await cryptoStream.CopyToAsync(decryptedMemoryStream);
            }

            // Rewinds the buffer, because CopyToAsync left its position at the end; otherwise gzip
            // would read nothing.
            decryptedMemoryStream.Position = 0;

            using (var gzipStream = new GZipStream(decryptedMemoryStream, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzipStream))
            {
                string decryptedJson = reader.ReadToEnd();
                return JsonSerializer.Deserialize<T>(decryptedJson, case_insensitive);
            }
        }

        /// <summary>
        /// Sends a GET through the shared App.HttpClientInstance; a non-success status throws
        /// HttpRequestException. When decrypt is true, App.Maquina_UUID is the key material, so the
        /// payload must have been encrypted with that same identifier; otherwise the body is parsed
        /// as plain JSON.
        /// </summary>
        public static async Task<T?> GetFilesToBackup<T>(string rotinaUrl, bool decrypt = true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, rotinaUrl);
            using var response = await App.HttpClientInstance.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var contentStream = await response.Content.ReadAsStreamAsync();

            if (!decrypt)
            {
                using var reader = new StreamReader(contentStream);
                return JsonSerializer.Deserialize<T>(await reader.ReadToEndAsync(), case_insensitive);
        }
        else
        {
            // Buffers the body because DecryptStream needs a seekable MemoryStream it can rewind
            // before reading the IV.
            var memoryStream = new MemoryStream();
            await contentStream.CopyToAsync(memoryStream);

            // Decrypt the stream
            return await DecryptStream<T>(memoryStream, App.Maquina_UUID);
            }
        }

        /// <summary>
        /// Uploads JSON by PUT and reports the outcome as a bool. Any failure, including a
        /// non-success status or cancellation through token, returns false instead of throwing.
        /// </summary>
        public static async Task<bool> PutFilesBackup(string rotinaUrl, string json, CancellationToken token = default)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Put, rotinaUrl)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                
                using HttpResponseMessage response = await App.HttpClientInstance.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Sends raw bytes as application/octet-stream with an explicit length. Unlike the JSON
        /// overload, it lets every exception, cancellation included, reach the caller.
        /// </summary>
        public static async Task PutFilesBackup(string uploadUrl, byte[] encryptedBytes, CancellationToken token = default)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
                request.Content = new ByteArrayContent(encryptedBytes);

                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Content.Headers.ContentLength = encryptedBytes.Length;
                HttpResponseMessage response = await App.HttpClientInstance.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
