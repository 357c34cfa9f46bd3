/*
 * Converts between LogLevel values and the uppercase level words stored in logs, and guesses a
 * level when a line has none. ToStandardString maps each level to one word, and ParseOrDefault
 * maps several English and Portuguese synonyms back to a level. InferLevel applies keyword checks
 * in a fixed order and returns the first that matches.
 */
using System;

namespace BriveVo.Classes.Logging
{
    public static class LogLevelExtensions
    {
        /// <summary>
        /// Converte o LogLevel para o padrão legado de string utilizado no Dashboard e Parser.
        /// </summary>
        public static string ToStandardString(this LogLevel level)
        {
            // Info and any value without its own arm both yield "INFO".
            return level switch
            {
                LogLevel.Critical => "CRITICO",
                LogLevel.Error => "ERRO",
                LogLevel.Warning => "AVISO",
                LogLevel.Success => "SUCESSO",
                LogLevel.Audit => "AUDITORIA",
                LogLevel.Debug => "DEBUG",
                _ => "INFO"
            };
        }

        /// <summary>
        /// Parseia o nível de log de strings de forma segura, retornando um fallback seguro se inválido.
        /// </summary>
        public static LogLevel ParseOrDefault(string levelStr, LogLevel defaultLevel = LogLevel.Info)
        {
            if (string.IsNullOrWhiteSpace(levelStr)) return defaultLevel;

            // For example, " warn " becomes "WARN" and parses as Warning; an unknown word such as
            // "NOTICE" returns defaultLevel.
            string normalized = levelStr.Trim().ToUpperInvariant();
            return normalized switch
            {
                "CRITICO" or "CRÍTICO" or "FATAL" => LogLevel.Critical,
                "ERROR" or "FALHA" or "ERRO" or "FAIL" => LogLevel.Error,
                "WARNING" or "AVISO" or "WARN" or "ALERTA" => LogLevel.Warning,
                "SUCESSO" or "SUCCESS" or "OK" => LogLevel.Success,
                "AUDIT" or "ACAO" or "AÇÃO" or "AUDITORIA" => LogLevel.Audit,
                "DEBUG" or "TRACE" or "DIAG" => LogLevel.Debug,
                _ => defaultLevel
            };
        }

        /// <summary>
        /// Deduz inteligentemente o nível de severidade de um log com base nas palavras-chave da mensagem e método.
        /// </summary>
        public static LogLevel InferLevel(string metodo, string mensagem, string boxTitle = null)
        {
            // The title is checked first; if none of its three keyword groups matches, the message
            // and method checks below still run.
            if (!string.IsNullOrEmpty(boxTitle))
            {
                string ub = boxTitle.ToUpperInvariant();
                if (ub.Contains("CRITIC") || ub.Contains("FATAL")) return LogLevel.Critical;
                if (ub.Contains("ERRO") || ub.Contains("FALHA")) return LogLevel.Error;
                if (ub.Contains("AVISO") || ub.Contains("WARN")) return LogLevel.Warning;
            }

            // Both arguments must be non-null, because ToUpperInvariant is called on each.
            string upperMsg = mensagem.ToUpperInvariant();
            string upperMet = metodo.ToUpperInvariant();

            // Order decides ties: "Ação do usuário: falha" uppercases to start with "AÇÃO DO
            // USUÁRIO" and returns Audit before the Error check sees "FALHA".
            if (upperMsg.StartsWith("AÇÃO DO USUÁRIO") || upperMsg.StartsWith("ACAO DO USUARIO") || 
                upperMsg.Contains("CLIQUE EM") || upperMet.Contains("AUDIT")) return LogLevel.Audit;

            if (upperMet.Contains("CRITICAL") || upperMet.Contains("FATAL") || 
                upperMsg.Contains("CRÍTICO") || upperMsg.Contains("CRITICO")) return LogLevel.Critical;

            // "ERRO" in a message counts only with a colon, as in "ERRO:", but in the method name
            // it counts anywhere.
            if (upperMsg.Contains("EXCEPTION") || upperMsg.Contains("EXCEÇÃO") || upperMsg.Contains("EXCECAO") || 
                upperMsg.Contains("ERRO:") || upperMsg.Contains("FALHA") || upperMet.Contains("ERRO")) return LogLevel.Error;

            if (upperMsg.Contains("AVISO") || upperMsg.Contains("WARNING") || 
                upperMsg.Contains("ATENÇÃO") || upperMsg.Contains("ATENCAO")) return LogLevel.Warning;

            // Error is tested first, so "Falha ... ExitCode: 0" is Error, not Success.
            if (upperMsg.Contains("SUCESSO") || upperMsg.Contains("BEM-SUCEDIDO") || upperMsg.Contains("ÊXITO") || 
                upperMsg.Contains("EXITCODE: 0") || upperMsg.Contains("STATUS: RUNNING") || upperMsg.Contains("CONECTADO AO HUB")) return LogLevel.Success;

            if (upperMsg.Contains("[DIVISÃO EM BLOCOS") || upperMsg.Contains("[DEDUP") || upperMet.Contains("DEBUG")) 
                return LogLevel.Debug;

            // Text that matches no keyword, including an empty message, is Info.
            return LogLevel.Info;
        }
    }
}
