using System;
using System.Text.RegularExpressions;

namespace BriveVo.Classes.Logging
{
    /// <summary>
    /// Representa uma entrada de log estruturada e fortemente tipada no BriveVo.
    /// </summary>
    public class LogEntry
    {
        // Regex estático e compilado para máxima performance no parser
        private static readonly Regex StandardLogRegex = new Regex(
            @"^\[(?<time>\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\.\d{3})\]\s+\[PID:(?<pid>\d+):Sess(?<sess>-?\d+)\]\s+\[(?<metodo>[^\]]+)\]\s+(?<msg>.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Fallback pattern for lines without PID/session; the level bracket is optional, so
        /// "[time] [metodo] msg" also matches and its level is inferred instead.
        /// </summary>
        private static readonly Regex LegacyOrIpcLogRegex = new Regex(
            @"^\[(?<time>[^\]]+)\]\s+(?:\[(?<nivel>[^\]]+)\]\s+)?\[(?<metodo>[^\]]+)\]\s+(?<msg>.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Índice da linha de origem no arquivo de log.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Data e hora exata da ocorrência do log.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// PID (Process ID) do processo agente que gerou o log.
        /// </summary>
        public int Pid { get; set; } = Environment.ProcessId;

        /// <summary>
        /// Session ID do ambiente do Windows onde o processo foi executado.
        /// 0: Serviço em Session 0 | 1, 2...: Sessão do Usuário Ativo | -1: Desconhecida/Herdada
        /// </summary>
        public int SessionId { get; set; } = -1;

        /// <summary>
        /// Método, interface, worker ou serviço de origem do log.
        /// </summary>
        public string Metodo { get; set; } = "Geral";

        /// <summary>
        /// Nível padronizado do log ("SUCESSO", "ERRO", "AVISO", "INFO", "CRITICO", "AUDITORIA", "DEBUG").
        /// </summary>
        public string Nivel { get; set; } = "INFO";

        /// <summary>
        /// Texto descritivo principal do evento ocorrido.
        /// </summary>
        public string Mensagem { get; set; } = string.Empty;

        /// <summary>
        /// String formatada do timestamp completo.
        /// </summary>
        public string TimeFormatted => Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");

        /// <summary>
        /// String formatada do timestamp contendo apenas Hora, Minutos, Segundos e Milissegundos.
        /// </summary>
        public string TimeShort => Timestamp.ToString("HH:mm:ss.fff");

        /// <summary>
        /// Descrição amigável do isolamento de sessão do Windows.
        /// </summary>
        public string Context
        {
            // Only the sign of SessionId matters here: -1 (the default when no session was parsed)
            // and any other negative value fall through to the generic label.
            get
            {
                if (SessionId == 0) return "Serviço (Sessão 0)";
                if (SessionId > 0) return $"Usuário (Sessão {SessionId})";
                return "Processo";
            }
        }

        /// <summary>
        /// Detalhes técnicos adicionais, ExitCodes, ou stack traces.
        /// </summary>
        public string Detalhes { get; set; }

        /// <summary>
        /// Stack trace da exceção se ocorrer falha.
        /// </summary>
        public string Excecao { get; set; }

        public LogEntry() { }

        /// <summary>
        /// Converte uma linha de texto os logs legados (e os novos do IPC) em uma entrada de log estruturada.
        /// </summary>
        public static bool TryParse(string rawLine, int index, out LogEntry entry)
        {
            // Entry is created before the empty check so the out parameter is always assigned and
            // carries the line index even when false is returned.
            entry = new LogEntry { Id = index };
            // Only null, empty or whitespace lines are rejected; any other text returns true, at
            // worst as an unstructured continuation line.
            if (string.IsNullOrWhiteSpace(rawLine)) return false;

            // The standard pattern is tried first because the looser legacy pattern would also
            // match a standard line, treating the "[PID:..:Sess..]" bracket as the level.
            var standardMatch = StandardLogRegex.Match(rawLine);
            if (standardMatch.Success)
            {
                // On a failed parse each field keeps its default: current time, this process's
                // PID, session -1.
                if (DateTime.TryParse(standardMatch.Groups["time"].Value, out var ts)) entry.Timestamp = ts;
                if (int.TryParse(standardMatch.Groups["pid"].Value, out var pid)) entry.Pid = pid;
                if (int.TryParse(standardMatch.Groups["sess"].Value, out var sess)) entry.SessionId = sess;

                entry.Metodo = standardMatch.Groups["metodo"].Value.Trim();
                entry.Mensagem = standardMatch.Groups["msg"].Value.Trim();

                // Details must be split off before level inference so that suffix text such as
                // "ExitCode: 0" does not influence the inferred level.
                ExtractDetails(entry);
                entry.Nivel = LogLevelExtensions.ToStandardString(LogLevelExtensions.InferLevel(entry.Metodo, entry.Mensagem));
                return true;
            }

            var legacyMatch = LegacyOrIpcLogRegex.Match(rawLine);
            if (legacyMatch.Success)
            {
                if (DateTime.TryParse(legacyMatch.Groups["time"].Value, out var ts)) entry.Timestamp = ts;
                
                string lvlGroup = legacyMatch.Groups["nivel"].Value.Trim();
                entry.Metodo = legacyMatch.Groups["metodo"].Value.Trim();
                entry.Mensagem = legacyMatch.Groups["msg"].Value.Trim();

                ExtractDetails(entry);

                // An explicit level bracket wins over keyword inference; unknown level text maps
                // to INFO rather than being inferred.
                if (!string.IsNullOrEmpty(lvlGroup))
                {
                    entry.Nivel = LogLevelExtensions.ToStandardString(LogLevelExtensions.ParseOrDefault(lvlGroup));
                }
                else
                {
                    entry.Nivel = LogLevelExtensions.ToStandardString(LogLevelExtensions.InferLevel(entry.Metodo, entry.Mensagem));
                }
                return true;
            }

            // Linha crua ou de continuação (muito comum em stack traces de erro)
            entry.Mensagem = rawLine.Trim();
            // Continuation lines have Metodo "Geral", so only message keywords can raise their
            // level, e.g. a stack trace line containing "Exception" becomes ERRO.
            entry.Nivel = LogLevelExtensions.ToStandardString(LogLevelExtensions.InferLevel(entry.Metodo, entry.Mensagem));
            return true;
        }

        /// <summary>
        /// Only splits when a " | Saída: " or " | Erro: " marker is present and the " -&gt;
        /// ExitCode: " marker is not at position 0.
        /// </summary>
        private static void ExtractDetails(LogEntry entry)
        {
            // Verifica se a mensagem contém sufixos técnicos de ExitCode/Saída/Erro
            if (entry.Mensagem.Contains(" | Saída: ") || entry.Mensagem.Contains(" | Erro: "))
            {
                int splitIdx = entry.Mensagem.IndexOf(" -> ExitCode: ", StringComparison.Ordinal);
                if (splitIdx > 0)
                {
                    // Skips the 4 characters of " -> ", so "copy -> ExitCode: 1 | Erro: x" keeps
                    // "ExitCode: 1 | Erro: x" as Detalhes and "copy" as Mensagem.
                    entry.Detalhes = entry.Mensagem.Substring(splitIdx + 4).Trim(); // Remove " -> " inicial
                    entry.Mensagem = entry.Mensagem.Substring(0, splitIdx).Trim();
                }
            }
        }
    }
}
