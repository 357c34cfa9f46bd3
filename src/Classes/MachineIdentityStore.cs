/*
 * Stores this machine's UUID and secret, along with hardware factors read at save time, as an
 * encrypted JSON file in the platform config directory. It also keeps the app-wide UUID, secret
 * and shared HttpClient headers in line with that file. On Windows the bytes go through DPAPI in
 * machine scope with a fixed entropy. On other platforms they go through AES with a key hashed
 * from two hardware factors, and a random IV is written in front of the ciphertext. Load, Save and
 * Clear share one lock around file access. EnsureIdentityOrSilentBootstrapAsync and
 * EnrollWithKeyAsync obtain a secret from the server and persist it through Save, which also
 * reapplies the headers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BriveVo.Classes.IPC;
using BriveVo.Classes.Platform;

namespace BriveVo.Classes
{
    /// <summary>
    /// Zero-Trust Enterprise Machine Identity Vault.
    /// Armazena de forma protegida o machineSecret criptografado via:
    /// - Windows: DPAPI (CryptProtectData LocalMachine Scope + Entropia)
    /// - Linux: AES-256-CBC com chave derivada do OS Machine-ID + SMBIOS UUID
    /// </summary>
    public static class MachineIdentityStore
    {
        /// <summary>
        /// Both DPAPI calls pass these bytes as extra entropy and must use the same ones, so
        /// changing them leaves existing Windows vault files unreadable.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("Lanbevan.ZaltaTo.ZeroTrust.IdentityVault.v1");
        /// <summary>
        /// Taken by Load, Save and Clear so that reading, writing and deleting the vault file never
        /// overlap; C# locks are reentrant, so nesting these calls on one thread does not deadlock.
        /// </summary>
        private static readonly object _vaultLock = new object();
        /// <summary>
        /// Clear sets this to true and only a successful Save sets it back to false; volatile lets
        /// other threads read it without taking the lock.
        /// </summary>
        public static volatile bool IsRevokedOrUnpaired = false;

        /// <summary>
        /// Matches the Win32 DATA_BLOB layout: a byte count followed by a pointer, in this order
        /// because the layout is sequential.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// UI_FORBIDDEN makes DPAPI fail instead of prompting; LOCAL_MACHINE ties the blob to this
        /// computer rather than to the current user account.
        /// </summary>
        private const uint CRYPTPROTECT_UI_FORBIDDEN = 0x1;
        private const uint CRYPTPROTECT_LOCAL_MACHINE = 0x4;

        /// <summary>
        /// SetLastError lets the wrappers read the Win32 error code with Marshal.GetLastWin32Error
        /// when the call returns false.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            uint dwFlags,
            out DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            uint dwFlags,
            out DATA_BLOB pDataOut);

        /// <summary>
        /// Releases the output buffer that DPAPI allocates; the wrappers call it only after copying
        /// the bytes into a managed array.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static string VaultFilePath
        {
            get
            {
                // The path is rebuilt on every access, and the directory creation runs each time;
                // a failure there is swallowed so the getter itself does not throw at this step.
                string dir = PlatformProvider.Current.GetConfigDirectory();
                
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                catch { }

                // Arquivos de identidade criptografada:
                // - Windows: identity.dat (DPAPI LocalMachine)
                // - Linux: identity.key (AES-256)
                if (OperatingSystem.IsWindows())
                {
                    // The two platforms use different file names, so a file written by one scheme
                    // is never handed to the other scheme's decryptor.
                    return System.IO.Path.Combine(dir, "identity.dat");
                }

                return System.IO.Path.Combine(dir, "identity.key");
            }
        }

        /// <summary>
        /// Verifica se existe uma identidade salva e válida no cofre.
        /// </summary>
        public static bool HasValidIdentity()
        {
            // Everything goes through Load, so a file that is missing, empty, undecryptable or
            // malformed counts as no identity, the same as a blank UUID or secret.
            var stored = Load();
            return stored != null && !string.IsNullOrWhiteSpace(stored.MachineUuid) && !string.IsNullOrWhiteSpace(stored.MachineSecret);
        }

        /// <summary>
        /// Limpa as variáveis de memória do agente e deleta fisicamente o cofre criptografado do disco.
        /// </summary>
        public static void Clear(string reason = "Acesso revogado no portal.")
        {
            lock (_vaultLock)
            {
                try
                {
                    // The flag is raised first, so it stays set even if the header update or the
                    // file delete throws afterwards.
                    IsRevokedOrUnpaired = true;
                    // Only the secret is wiped; App.Maquina_UUID is left as is, so the silent
                    // bootstrap can still post by UUID after the file is gone.
                    App.Machine_Secret = string.Empty;
                    // Pushes the now-empty secret into the shared HttpClient, which removes
                    // X-ZaltaTo-Token from later requests. The UUID header stays.
                    ApplyHeadersToHttpClient(App.HttpClientInstance);
                    
                    string filePath = VaultFilePath;
                    // A missing file is not an error; only the log message differs.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                        HelperClass.Log("MachineIdentityStore", $"Cofre Zero-Trust local removido ('{filePath}'). Motivo: {reason}");
                    }
                    else
                    {
                        HelperClass.Log("MachineIdentityStore", $"Sessão local invalidada. Motivo: {reason}");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including the delete, is logged and swallowed, and the
                    // in-memory secret may already be cleared by then.
                    HelperClass.Log("MachineIdentityStore", $"Aviso ao limpar cofre de identidade local: {ex.Message}");
                }
            }
            
            // Avisa os clientes desktop conectados via IPC e atualiza o status da AgentStateManager
            try
            {
                // Runs after the lock is released, so a slow broadcast does not hold up vault
                // access; any exception here is ignored and Clear never throws to its caller.
                AgentStateManager.CurrentStatus = new Tuple<string, string>("aviso", "Aguardando pareamento");
                IpcServer.Instance.BroadcastEvent(IpcMessageType.EventAccessRevoked, reason);
            }
            catch { }
        }

        /// <summary>
        /// Lê o cofre criptografado do disco, descriptografa e retorna o Record.
        /// </summary>
        public static StoredMachineIdentity Load()
        {
            lock (_vaultLock)
            {
                try
                {
                    string filePath = VaultFilePath;
                    // A missing or zero-length file returns null without logging; every other
                    // failure below is logged and also returns null, so callers cannot tell a
                    // corrupt file from an absent one.
                    if (!System.IO.File.Exists(filePath))
                        return null;

                    byte[] encryptedBytes = System.IO.File.ReadAllBytes(filePath);
                    if (encryptedBytes.Length == 0)
                        return null;

                    byte[] plainBytes;

                    // The scheme is chosen by the current OS at read time and must match the one
                    // Save used when writing.
                    if (OperatingSystem.IsWindows())
                    {
                        plainBytes = UnprotectWindowsDpapi(encryptedBytes);
                    }
                    else
                    {
                        plainBytes = UnprotectLinuxVault(encryptedBytes);
                    }

                    string json = Encoding.UTF8.GetString(plainBytes);
                    // Property names match case-insensitively under this option; JSON whose root
                    // is null deserializes to null, which callers treat as no identity.
                    return JsonSerializer.Deserialize<StoredMachineIdentity>(json, HelperClass.case_insensitive);
                }
                catch (Exception ex)
                {
                    HelperClass.Log("MachineIdentityStore", $"Aviso ao ler cofre de identidade local: {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Criptografa e salva a identidade no disco de forma segura (DPAPI/AES).
        /// </summary>
        public static bool Save(string machineUuid, string machineSecret)
        {
            lock (_vaultLock)
            {
                try
                {
                    // The hardware factors are copied into the record alongside the credentials.
                    var factors = HardwareFingerprintProvider.GetFactors(forceRefresh: false);
                    // A null argument makes Trim throw; the catch below turns that into a false
                    // result.
                    var record = new StoredMachineIdentity
                    {
                        MachineUuid = machineUuid.Trim(),
                        MachineSecret = machineSecret.Trim(),
                        BiosUuid = factors.BiosUuid,
                        BoardOrCpuId = factors.BoardOrCpuId,
                        OsMachineId = factors.OsMachineId,
                        SystemDiskId = factors.SystemDiskId,
                        ProvisionedAtUtc = DateTime.UtcNow
                    };

                    // The JSON is serialized indented before encryption.
                    string json = JsonSerializer.Serialize(record, HelperClass.write_indented);
                    byte[] plainBytes = Encoding.UTF8.GetBytes(json);

                    byte[] encryptedBytes;
                    if (OperatingSystem.IsWindows())
                    {
                        encryptedBytes = ProtectWindowsDpapi(plainBytes);
                    }
                    else
                    {
                        encryptedBytes = ProtectLinuxVault(plainBytes);
                    }

                    // VaultFilePath already tries to create the directory but swallows errors;
                    // doing it again here lets a failure surface as an exception and a false
                    // return.
                    string filePath = VaultFilePath;
                    string dir = System.IO.Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    // Overwrites any previous vault file.
                    System.IO.File.WriteAllBytes(filePath, encryptedBytes);

                    // Restringua permissões no Linux (chmod 600 equivalente)
                    if (!OperatingSystem.IsWindows())
                    {
                        try
                        {
                            // Owner read/write only; if setting the mode fails, Save still returns
                            // true.
                            System.IO.File.SetUnixFileMode(filePath, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
                        }
                        catch { }
                    }

                    // The in-memory identity changes only after the file is written, so a failure
                    // at any earlier step leaves it as it was.
                    App.Maquina_UUID = record.MachineUuid;
                    App.Machine_Secret = record.MachineSecret;
                    IsRevokedOrUnpaired = false;

                    ApplyHeadersToHttpClient(App.HttpClientInstance);
                    HelperClass.Log("MachineIdentityStore", $"Cofre Zero-Trust salvo com sucesso em '{filePath}' para UUID '{record.MachineUuid}'.");
                    return true;
                }
                catch (Exception ex)
                {
                    HelperClass.Log("MachineIdentityStore", $"Erro ao salvar cofre de identidade local: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Aplica os cabeçalhos de autenticação Zero-Trust no HttpClient padrão.
        /// Inclui X-ZaltaTo-UUID, X-ZaltaTo-Token e os 4 fatores de hardware.
        /// </summary>
        public static void ApplyHeadersToHttpClient(HttpClient client)
        {
            // A null client is a no-op.
            if (client == null) return;
            try
            {
                var headers = client.DefaultRequestHeaders;
                
                // Each header is removed before it is added, so repeated calls replace values
                // instead of appending them; a blank value leaves that header absent.
                headers.Remove("X-ZaltaTo-UUID");
                if (!string.IsNullOrWhiteSpace(App.Maquina_UUID))
                {
                    headers.TryAddWithoutValidation("X-ZaltaTo-UUID", App.Maquina_UUID);
                }

                headers.Remove("X-ZaltaTo-Token");
                if (!string.IsNullOrWhiteSpace(App.Machine_Secret))
                {
                    headers.TryAddWithoutValidation("X-ZaltaTo-Token", App.Machine_Secret);
                }

                // The four hardware headers are set independently, and any factor that comes back
                // blank is simply left out.
                var factors = HardwareFingerprintProvider.GetFactors(false);
                
                headers.Remove("X-ZaltaTo-HW-Bios");
                headers.Remove("X-ZaltaTo-HW-Board");
                headers.Remove("X-ZaltaTo-HW-OsId");
                headers.Remove("X-ZaltaTo-HW-Disk");

                if (!string.IsNullOrWhiteSpace(factors.BiosUuid))
                    headers.TryAddWithoutValidation("X-ZaltaTo-HW-Bios", factors.BiosUuid);
                if (!string.IsNullOrWhiteSpace(factors.BoardOrCpuId))
                    headers.TryAddWithoutValidation("X-ZaltaTo-HW-Board", factors.BoardOrCpuId);
                if (!string.IsNullOrWhiteSpace(factors.OsMachineId))
                    headers.TryAddWithoutValidation("X-ZaltaTo-HW-OsId", factors.OsMachineId);
                if (!string.IsNullOrWhiteSpace(factors.SystemDiskId))
                    headers.TryAddWithoutValidation("X-ZaltaTo-HW-Disk", factors.SystemDiskId);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the headers may be left only partly
                // updated.
                HelperClass.Log("MachineIdentityStore", $"Aviso ao aplicar cabeçalhos Zero-Trust no HttpClient: {ex.Message}");
            }
        }

        /// <summary>
        /// Bootstrap Silencioso (Zero-Breakage) para máquinas antigas.
        /// Se o cofre estiver vazio durante a inicialização, o agente chama o endpoint leve
        /// apenas com o UUID e as credenciais de hardware. Se o servidor devolver o machineSecret,
        /// o cofre local é persistido automaticamente.
        /// </summary>
        public static async Task<bool> EnsureIdentityOrSilentBootstrapAsync()
        {
            try
            {
                // A stored secret is enough here, unlike HasValidIdentity, which also needs a
                // UUID; the stored UUID replaces the in-memory one only when it is not blank.
                var currentVault = Load();
                if (currentVault != null && !string.IsNullOrWhiteSpace(currentVault.MachineSecret))
                {
                    if (!string.IsNullOrWhiteSpace(currentVault.MachineUuid))
                        App.Maquina_UUID = currentVault.MachineUuid;
                    App.Machine_Secret = currentVault.MachineSecret;
                    ApplyHeadersToHttpClient(App.HttpClientInstance);
                    return true;
                }

                // Without a client or a UUID there is nothing to post to, so the method returns
                // false.
                if (App.HttpClientInstance == null || string.IsNullOrWhiteSpace(App.Maquina_UUID))
                    return false;

                var factors = HardwareFingerprintProvider.GetFactors(false);
                // The body carries the OS name, the version and the four hardware factors; the
                // UUID travels only in the URL.
                var data = new
                {
                    nome = factors.OperatingSystemName,
                    versao = Config.GetCurrentVersion(),
                    biosUuid = factors.BiosUuid,
                    boardOrCpuId = factors.BoardOrCpuId,
                    osMachineId = factors.OsMachineId,
                    systemDiskId = factors.SystemDiskId
                };

                string json = JsonSerializer.Serialize(data);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await App.HttpClientInstance.PostAsync($"agente/{Uri.EscapeDataString(App.Maquina_UUID)}/migrar-identidade", content))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string responseJson = await response.Content.ReadAsStringAsync();
                        using (var doc = JsonDocument.Parse(responseJson))
                        {
                            // Only machineSecret is read from the response; the local UUID is the
                            // one that gets saved.
                            if (doc.RootElement.TryGetProperty("machineSecret", out var secretElement))
                            {
                                var returnedSecret = secretElement.GetString();
                                if (!string.IsNullOrWhiteSpace(returnedSecret))
                                {
                                    // Persiste imediatamente de forma protegida
                                    if (Save(App.Maquina_UUID!, returnedSecret))
                                    {
                                        HelperClass.Log("SilentBootstrap", $"Migração silenciosa Zero-Breakage concluída com sucesso para a máquina '{App.Maquina_UUID}'. Cofre DPAPI ativado.", null, null, true, true);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers network errors, JSON parse errors of the response and exceptions from the
                // hardware provider.
                HelperClass.Log("SilentBootstrap", $"Aviso durante tentativa de migração silenciosa de identidade: {ex.Message}");
            }

            // Reached on a non-success response, a missing or blank secret, a failed vault write
            // or an exception. It is true only if a secret was already in memory from elsewhere.
            return !string.IsNullOrWhiteSpace(App.Machine_Secret);
        }

        /// <summary>
        /// Enrollment Key Provisioning.
        /// Envia a chave de instalação (enrollment key) juntamente com os fatores de hardware para o servidor,
        /// obtém o machineSecret e o protege no cofre local.
        /// </summary>
        public static async Task<(bool Success, string Message)> EnrollWithKeyAsync(string enrollmentKey, string customMachineName = null)
        {
            try
            {
                // A blank key is rejected before any network call.
                if (string.IsNullOrWhiteSpace(enrollmentKey))
                {
                    return (false, "A chave de instalação não foi informada.");
                }

                // Config.SetaUUID is called when no UUID is in memory, before the request body
                // reads App.Maquina_UUID.
                if (string.IsNullOrWhiteSpace(App.Maquina_UUID))
                {
                    Config.SetaUUID();
                }

                // Config.ConfiguraAPI is awaited when no client exists yet, since the POST below
                // uses App.HttpClientInstance.
                if (App.HttpClientInstance == null)
                {
                    await Config.ConfiguraAPI();
                }

                var factors = HardwareFingerprintProvider.GetFactors(false);
                var requestData = new
                {
                    enrollmentKey = enrollmentKey.Trim(),
                    uuid = App.Maquina_UUID,
                    machineName = string.IsNullOrWhiteSpace(customMachineName) ? Environment.MachineName : customMachineName.Trim(),
                    nome = factors.OperatingSystemName,
                    versao = Config.GetCurrentVersion(),
                    biosUuid = factors.BiosUuid,
                    boardOrCpuId = factors.BoardOrCpuId,
                    osMachineId = factors.OsMachineId,
                    systemDiskId = factors.SystemDiskId
                };

                string json = JsonSerializer.Serialize(requestData);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await App.HttpClientInstance.PostAsync("agente/provisionar", content))
                {
                    // The body is read before the status check, so error results can include it.
                    string responseJson = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        try
                        {
                            // A JSON error body with a message property returns that text;
                            // otherwise the raw body is shown with the status code, e.g. a 403
                            // with body "denied" gives "Falha ao provisionar máquina (403):
                            // denied".
                            using (var errorDoc = JsonDocument.Parse(responseJson))
                            {
                                if (errorDoc.RootElement.TryGetProperty("message", out var msgElement))
                                {
                                    return (false, msgElement.GetString() ?? "Falha ao provisionar máquina.");
                                }
                            }
                        }
                        catch { }

                        return (false, $"Falha ao provisionar máquina ({(int)response.StatusCode}): {responseJson}");
                    }

                    using (var doc = JsonDocument.Parse(responseJson))
                    {
                        string secret = doc.RootElement.TryGetProperty("machineSecret", out var secretElement) ? secretElement.GetString() : null;
                        // The server's uuid, when present, replaces the local one for Save; a
                        // missing property uses App.Maquina_UUID, and a JSON null falls back to it
                        // through the ?? at the Save call.
                        string returnedUuid = doc.RootElement.TryGetProperty("uuid", out var uuidElement) ? uuidElement.GetString() : App.Maquina_UUID;

                        if (string.IsNullOrWhiteSpace(secret))
                        {
                            return (false, "O servidor não retornou a credencial criptográfica da máquina.");
                        }

                        // Save sets App.Maquina_UUID to the saved UUID, so the success log below
                        // shows the server's value if it differed.
                        if (!Save(returnedUuid ?? App.Maquina_UUID!, secret))
                        {
                            return (false, "Não foi possível salvar o cofre de identidade local.");
                        }
                        HelperClass.Log("Enroll", $"Máquina '{Environment.MachineName}' ({App.Maquina_UUID}) provisionada com sucesso via Enrollment Key.", null, null, true, true);
                        return (true, "Máquina provisionada e autenticada com sucesso!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches network errors, a parse error on the success body and any exception from
                // the config calls, and returns them as a failure message.
                HelperClass.Log("Enroll", $"Erro ao provisionar máquina com chave de instalação: {ex.Message}", null, null, true, true);
                return (false, $"Erro de comunicação ao provisionar máquina: {ex.Message}");
            }
        }

        #region DPAPI Native Wrappers

        /// <summary>
        /// Pins the input and the entropy so the GC cannot move them while native code reads their
        /// raw addresses; both handles are freed in the outer finally.
        /// </summary>
        private static byte[] ProtectWindowsDpapi(byte[] plainBytes)
        {
            GCHandle pinnedInput = GCHandle.Alloc(plainBytes, GCHandleType.Pinned);
            GCHandle pinnedEntropy = GCHandle.Alloc(DpapiEntropy, GCHandleType.Pinned);

            try
            {
                var inBlob = new DATA_BLOB
                {
                    cbData = plainBytes.Length,
                    pbData = pinnedInput.AddrOfPinnedObject()
                };

                var entropyBlob = new DATA_BLOB
                {
                    cbData = DpapiEntropy.Length,
                    pbData = pinnedEntropy.AddrOfPinnedObject()
                };

                // The description string is stored inside the blob; unprotect passes IntPtr.Zero
                // and never reads it back.
                if (!CryptProtectData(
                    ref inBlob,
                    "ZaltaTo Machine Identity Vault",
                    ref entropyBlob,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN,
                    out DATA_BLOB outBlob))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException($"CryptProtectData falhou com código Win32 {errorCode}");
                }

                try
                {
                    // Copies the native output into managed memory, then frees it with LocalFree
                    // even if the copy throws.
                    byte[] result = new byte[outBlob.cbData];
                    Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                    return result;
                }
                finally
                {
                    if (outBlob.pbData != IntPtr.Zero)
                        LocalFree(outBlob.pbData);
                }
            }
            finally
            {
                pinnedInput.Free();
                pinnedEntropy.Free();
            }
        }

        /// <summary>
        /// Uses the same entropy and flags as ProtectWindowsDpapi; a blob made with other entropy
        /// makes the call return false, and the resulting exception makes Load return null.
        /// </summary>
        private static byte[] UnprotectWindowsDpapi(byte[] encryptedBytes)
        {
            GCHandle pinnedInput = GCHandle.Alloc(encryptedBytes, GCHandleType.Pinned);
            GCHandle pinnedEntropy = GCHandle.Alloc(DpapiEntropy, GCHandleType.Pinned);

            try
            {
                var inBlob = new DATA_BLOB
                {
                    cbData = encryptedBytes.Length,
                    pbData = pinnedInput.AddrOfPinnedObject()
                };

                var entropyBlob = new DATA_BLOB
                {
                    cbData = DpapiEntropy.Length,
                    pbData = pinnedEntropy.AddrOfPinnedObject()
                };

                if (!CryptUnprotectData(
                    ref inBlob,
                    IntPtr.Zero,
                    ref entropyBlob,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN,
                    out DATA_BLOB outBlob))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException($"CryptUnprotectData falhou com código Win32 {errorCode}");
                }

                try
                {
                    byte[] result = new byte[outBlob.cbData];
                    Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                    return result;
                }
                finally
                {
                    if (outBlob.pbData != IntPtr.Zero)
                        LocalFree(outBlob.pbData);
                }
            }
            finally
            {
                pinnedInput.Free();
                pinnedEntropy.Free();
            }
        }

        #endregion

        #region Linux AES-256 Fallback Protect

        private static byte[] DeriveLinuxKey()
        {
            // The key is the SHA-256 of a string joining the OS machine ID and BIOS UUID, which
            // gives 32 bytes and therefore AES-256; if either factor changes, the key changes and
            // an existing vault fails to decrypt or parse, so Load returns null.
            var factors = HardwareFingerprintProvider.GetFactors(false);
            string seed = $"ZaltaToLinuxVault|{factors.OsMachineId}|{factors.BiosUuid}|LanbevanZeroTrust";
            return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        }

        private static byte[] ProtectLinuxVault(byte[] plainBytes)
        {
            // Aes.Create defaults to CBC mode with PKCS7 padding.
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveLinuxKey();
                // A new random IV is generated on every save and stored as the first bytes of the
                // output, so nothing else has to keep it.
                aes.GenerateIV();

                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] encrypted = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    // Output layout is the IV followed by the ciphertext; e.g. 300 bytes of JSON
                    // pad to 304, so the file is 16 + 304 = 320 bytes.
                    byte[] result = new byte[aes.IV.Length + encrypted.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(encrypted, 0, result, aes.IV.Length, encrypted.Length);
                    return result;
                }
            }
        }

        private static byte[] UnprotectLinuxVault(byte[] encryptedBytes)
        {
            // The first 16 bytes are the IV; a file no longer than that has no ciphertext block to
            // decrypt.
            if (encryptedBytes.Length <= 16)
                throw new InvalidOperationException("Cofre Linux inválido ou corrompido.");

            using (var aes = Aes.Create())
            {
                aes.Key = DeriveLinuxKey();

                byte[] iv = new byte[16];
                Buffer.BlockCopy(encryptedBytes, 0, iv, 0, 16);
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                {
                    // Whatever follows the IV is ciphertext; e.g. a 320-byte file yields 304
                    // ciphertext bytes, and unpadding removes the PKCS7 padding.
                    int ciphertextLen = encryptedBytes.Length - 16;
                    return decryptor.TransformFinalBlock(encryptedBytes, 16, ciphertextLen);
                }
            }
        }

        #endregion
    }
}
