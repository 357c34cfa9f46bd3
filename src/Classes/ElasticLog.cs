/*
 * Builds one telemetry record per instance, tagged with method, client and company, and posts it
 * to the API. Enviar stamps status, sanitized message and a fresh UTC time onto the instance, then
 * serializes a fixed subset of fields and sends it to agente/{uuid}/telemetria. Failures are
 * swallowed so that logging never interrupts the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BriveVo.Classes.Logging;

namespace BriveVo.Classes
{
#pragma warning disable IDE1006 // Estilos de Nomenclatura: Mantém PascalCase para consistência com contratos JSON externos da API/Elasticsearch
    class ElasticLog
    {
        // --- 1. Campos Básicos de Log ---
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string? MaquinaUUID { get; }
        public string? Status { get; set; } = "Info";
        public string? Metodo { get; set; } = "NULL";
        public string? Mensagem { get; set; } = "NULL";
        public string Servico { get; set; } = "BriveVo";

        // --- 2. Novos Campos para Correlação (Containment vs CPU/RAM) ---
        public bool Contencao { get; set; } = false;
        public double DuracaoMinutos { get; set; } = 0;
        public long TamanhoModificado { get; set; } = 0;

        // --- 3. Campos da Rotina/Backup (Para preencher os novos campos) ---
        public int RotinaId { get; set; } = 0;
        public string? RotinaNome { get; set; } = "NULL";
        public int EmpresaId { get; set; } = 0;
        public int ClienteId { get; set; } = 0;

        public ElasticLog(string metodo, int clienteId, int empresaId)
        {
            Metodo = metodo;
            ClienteId = clienteId;
            EmpresaId = empresaId;
            // MaquinaUUID has no setter, so it keeps whatever App.Maquina_UUID held when this
            // object was built, and it is not part of the posted payload.
            MaquinaUUID = App.Maquina_UUID;
        }

        /// <summary>
        /// Envia o log para a API.
        /// Usa PostAsync assíncrono sem bloquear a thread principal do sistema de arquivos de backup.
        /// </summary>
        public async void Enviar(string status, string mensagem)
        {
            // Because this is async void, callers cannot await or observe the send, and the
            // surrounding catch keeps any exception from escaping.
            try
            {
                Status = status;
                Mensagem = LogSanitizer.Sanitize(mensagem);
                Timestamp = DateTime.UtcNow;

                // Proteção contra envios antes da inicialização do cliente HTTP
                if (App.HttpClientInstance == null || string.IsNullOrWhiteSpace(App.Maquina_UUID))
                {
                    // When the HTTP client or the machine UUID does not exist yet, the record is
                    // silently dropped and is not retried.
                    return;
                }

                // The property names of this anonymous object become the JSON keys, so renaming a
                // property here changes what the API receives.
                var conteudo = JsonSerializer.Serialize(new
                {
                    Timestamp,
                    Status,
                    Metodo,
                    Mensagem,
                    Servico,
                    Contencao,
                    DuracaoMinutos,
                    TamanhoModificado,
                    RotinaId,
                    RotinaNome,
                    EmpresaId,
                    ClienteId
                });

                using var content = new StringContent(
                    conteudo,
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                // The UUID in the path is read at send time rather than from MaquinaUUID, and the
                // response status is not checked.
                await App.HttpClientInstance.PostAsync(
                    $"agente/{App.Maquina_UUID}/telemetria",
                    content
                ).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        #pragma warning restore IDE1006
    }
}
