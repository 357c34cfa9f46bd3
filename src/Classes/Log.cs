using System;
using System.Collections.Generic;
using System.Net;

namespace BriveVo.Classes
{
    /// <summary>
    /// Every property is required, so an instance can only be built with all four values set.
    /// </summary>
    public class ErroAPI
    {
        /// <summary>
        /// Mensagem de erro ou assunto
        /// </summary>
        public required string Erro { get; set; }
        /// <summary>
        /// Se necessita variáveis{um objeto transformado em json por ex.}
        /// </summary>
        public required string Content { get; set; }
        /// <summary>
        /// Código do erro da API
        /// </summary>
        public required HttpStatusCode Codigo { get; set; }
        /// <summary>
        /// Horário do erro
        /// </summary>
        public required DateTime Data { get; set; }
    }

    /// <summary>
    /// Horario defaults to local time at creation, unlike the UTC timestamps used for telemetry.
    /// </summary>
    class MaquinaUpdate
    {
        /// <summary>
        /// Celular de ArquivoInfo
        /// </summary>
        public required ArquivoInfo Info { get; set; }
        /// <summary>
        /// Ação feita pela máquina no diretório de backup para a API tomar controle
        /// </summary>
        public required string Action { get; set; }
        /// <summary>
        /// Onde o arquivo ou a pasta se encontrava antes de ser movido
        /// </summary>
        public string? Oldpath { get; set; }
        /// <summary>
        /// Horário da mudança
        /// </summary>
        public DateTime Horario { get; set; } = DateTime.Now;
    }

    public class ArquivoInfo
    {
        /// <summary>
        /// Celular de Nome
        /// </summary>
        public required string Nome { get; set; }
        /// <summary>
        /// Celular de Tamanho
        /// </summary>
        public long? Tamanho { get; set; }
        /// <summary>
        /// Celular de ModificadoPorUltimo
        /// </summary>
        public DateTime? ModificadoPorUltimo { get; set; }
    }

    /// <summary>
    /// Both dictionaries start empty and never null, so an empty folder still has collections to
    /// walk and serialize. Their keys use the default case-sensitive comparison.
    /// </summary>
    public class Pasta
    {
        /// <summary>
        /// Nome da pasta presente no diretório
        /// </summary>
        public required string Nome { get; set; }
        /// <summary>
        /// Caminho da pasta
        /// </summary>
        public required string Caminho { get; set; }
        /// <summary>
        /// Tamanho(Apenas usada para colocar 0, pois se coloca null buga os calculos de tamanho do diretório)
        /// </summary>
        public long? Tamanho { get; set; }
        /// <summary>
        /// Caso a pasta contenha outras pastas, ou arquivos dentro dela
        /// </summary>
        public Dictionary<string, Pasta> Pastas { get; set; } = new Dictionary<string, Pasta>();
        /// <summary>
        /// Caso a pasta contenha arquivos dentro dela
        /// </summary>
        public Dictionary<string, ArquivoInfo> Arquivos { get; set; } = new Dictionary<string, ArquivoInfo>();
    }
}
