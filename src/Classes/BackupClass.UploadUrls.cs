using System.Text;
using System.Text.Json;
using BriveVo.Backup;

namespace BriveVo.Classes
{
    internal partial class BackupClass
    {
        /// <summary>
        /// Pede ao backend as URLs de PUT dos blocos informados e a do manifesto desta versão. Um
        /// hash sem URL (ou com URL vazia) já está armazenado no backend.
        /// </summary>
        private static async Task<UploadUrls> GetUploadUrls(List<string> hashes, BackupState state)
        {
            using var content = new StringContent(JsonSerializer.Serialize(hashes), Encoding.UTF8, "application/json");
            using var response = await App.HttpClientInstance.PostAsync($"agente/{App.Maquina_UUID}/uploadurls/{state.RotinaId}/{state.CurrentBackupVersion}", content);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<UploadUrls>(await response.Content.ReadAsStringAsync(), HelperClass.case_insensitive)!;
        }
    }
}
