/*
 * Turns one day's plain-text log into a self-contained HTML viewer page, written into the same
 * directory. Callers can ask for a debounced rebuild, which merges a burst of requests into one
 * rebuild two seconds after the last request. They can also force an immediate rebuild, which also
 * cancels any pending one. A rebuild reads the log with retries, groups its lines into entries,
 * embeds them as JSON in the page and adds fixed CSS and JavaScript. In the browser, that script
 * does all the filtering, sorting, paging and exporting. The debounce state lives in static fields
 * guarded by one lock, but the rebuild itself runs outside that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;

namespace BriveVo.Classes.Logging
{
    /// <summary>
    /// All members are static, so the debounce state below is shared by every caller in the
    /// process.
    /// </summary>
    public static class HtmlLogGenerator
    {
        /// <summary>
        /// Guards the three fields below. It is held only while those fields are updated and the
        /// timer is changed, never during file I/O, so a slow rebuild cannot block new requests.
        /// </summary>
        private static readonly object _syncLock = new object();
        /// <summary>
        /// A one-shot timer created on the first debounced request and reused after that; Change
        /// re-arms it. Keeping it in a static field also keeps it reachable, which a
        /// System.Threading.Timer needs in order to keep firing.
        /// </summary>
        private static Timer? _debounceTimer;
        /// <summary>
        /// Set by every debounced request. It is cleared by whichever runs first, the timer
        /// callback or EnsureHtmlUpdated, so a callback that fires after an immediate rebuild does
        /// nothing.
        /// </summary>
        private static bool _updatePending = false;
        /// <summary>
        /// Date of the most recent debounced request. Earlier dates requested within the same
        /// two-second window are overwritten and never generated.
        /// </summary>
        private static string _lastDateStr = string.Empty;

        /// <summary>
        /// Each call pushes the rebuild two seconds further out. Example: calls at 0 s, 1.5 s and 3
        /// s produce a single rebuild at about 5 s, for the date passed at 3 s.
        /// </summary>
        public static void RequestDebouncedUpdate(string? dateStr = null)
        {
            // A null date means today's local date, in the yyyyMMdd form used in the log and page
            // file names.
            if (dateStr == null)
                dateStr = DateTime.Now.ToString("yyyyMMdd");

            lock (_syncLock)
            {
                _lastDateStr = dateStr;
                _updatePending = true;

                // Both branches arm a single firing after 2000 ms; passing Timeout.Infinite as the
                // period stops the timer from repeating.
                if (_debounceTimer == null)
                {
                    _debounceTimer = new Timer(OnDebounceTimerFired, null, 2000, Timeout.Infinite);
                }
                else
                {
                    // Re-arming a timer that has not fired yet discards its earlier due time,
                    // which is what makes repeated calls collapse into one rebuild.
                    _debounceTimer.Change(2000, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Under the lock it checks and clears the pending flag and
        /// copies the date, then runs the slow rebuild outside the lock.
        /// </summary>
        private static void OnDebounceTimerFired(object? state)
        {
            string dateToGenerate;
            lock (_syncLock)
            {
                // Changing the timer to Infinite cannot recall a callback that is already queued.
                // This check turns such a late callback into a no-op after EnsureHtmlUpdated has
                // run.
                if (!_updatePending) return;
                _updatePending = false;
                dateToGenerate = _lastDateStr;
            }

            // Any exception from the rebuild is caught and dropped here, so nothing escapes onto
            // the timer thread; the next debounced request starts a fresh attempt.
            try
            {
                GenerateForDate(dateToGenerate);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds synchronously and returns the HTML path, for callers that need the page to be
        /// current before they use it.
        /// </summary>
        public static string EnsureHtmlUpdated(string? dateStr = null)
        {
            if (dateStr == null)
                dateStr = DateTime.Now.ToString("yyyyMMdd");

            // Clearing the flag and disarming the timer together cancels any pending debounced
            // rebuild, which would otherwise repeat this work shortly afterwards. The rebuild
            // below runs outside the lock, so it can still overlap a callback that had already
            // passed its flag check.
            lock (_syncLock)
            {
                _updatePending = false;
                _debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }

            return GenerateForDate(dateStr);
        }

        /// <summary>
        /// Reads zaltato_{dateStr}.log from the log directory and writes zaltato_{dateStr}.html beside
        /// it, overwriting the old page. A missing log still produces a page with zero entries.
        /// Returns the HTML path whether or not the write succeeded.
        /// </summary>
        public static string GenerateForDate(string dateStr)
        {
            // HelperClass.LogDirectory sets where both files live. The date string is used exactly
            // as given, so a string in a form other than the one the log names use finds no log
            // and yields an empty page.
            string logDir = HelperClass.LogDirectory;
            string logFilePath = Path.Combine(logDir, $"zaltato_{dateStr}.log");
            string htmlFilePath = Path.Combine(logDir, $"zaltato_{dateStr}.html");

            List<string> rawLines = new List<string>();
            if (File.Exists(logFilePath))
            {
                // Up to three read attempts. An IOException, such as a sharing conflict, waits 20
                // ms and retries; any other exception ends reading at once. If every attempt
                // fails, the page is built from whatever the last attempt had collected, possibly
                // nothing.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // FileShare.ReadWrite lets this open succeed while another handle still
                        // has the file open for writing, so the page can be rebuilt while logging
                        // continues.
                        using var fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var sr = new StreamReader(fs, Encoding.UTF8);
                        // Each attempt reads the file from the top, so lines of a failed one go.
                        rawLines.Clear();
                        string? line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Blank and whitespace-only lines are dropped here, so they never
                            // become continuation lines of an entry.
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                rawLines.Add(line);
                            }
                        }
                        // A successful full pass ends the retry loop.
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(20);
                    }
                    catch
                    {
                        break;
                    }
                }
            }

            // Parsing and building still run when reading failed or found nothing, so a page is
            // always attempted.
            var entries = ParseLogLines(rawLines);
            string htmlContent = BuildHtmlDocument(dateStr, entries);

            // Three write attempts, with 25 ms between them after an IOException. Any other
            // exception abandons the write.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // FileMode.Create truncates any existing page. FileShare.None keeps a second
                    // writer (a timer rebuild or another process) out: it gets the IOException
                    // below and tries again.
                    using var fs = new FileStream(htmlFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    // UTF8Encoding(true) writes a byte order mark, so a browser opening the file
                    // straight from disk reads the accented Portuguese text as UTF-8.
                    using var sw = new StreamWriter(fs, new UTF8Encoding(true));
                    sw.Write(htmlContent);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(25);
                }
                catch
                {
                    break;
                }
            }

            return htmlFilePath;
        }

        /// <summary>
        /// Groups raw lines into entries. A line that LogEntry.TryParse accepts starts a new entry,
        /// and each following line it rejects is appended to that entry's Detalhes. idx is passed
        /// to TryParse and advances only on success, so the values passed run 1, 2, 3 in file
        /// order.
        /// </summary>
        public static List<LogEntry> ParseLogLines(IEnumerable<string> rawLines)
        {
            var entries = new List<LogEntry>();
            int idx = 1;
            // Holds the entry that is still collecting continuation lines. It is added to the list
            // only when the next accepted line arrives or the input ends.
            LogEntry? current = null;

            foreach (var rawLine in rawLines)
            {
                if (LogEntry.TryParse(rawLine, idx, out var newEntry))
                {
                    if (current != null)
                    {
                        entries.Add(current);
                    }
                    current = newEntry;
                    idx++;
                }
                else
                {
                    // Rejected lines that come before the first accepted line have no entry to
                    // join and are discarded.
                    if (current != null)
                    {
                        // The first continuation line is stored bare and later ones are joined
                        // with Environment.NewLine. Example: header A, lines B and C, then header
                        // D give two entries: A with Detalhes B, a newline and C, and D with no
                        // details.
                        if (string.IsNullOrEmpty(current.Detalhes))
                        {
                            current.Detalhes = rawLine;
                        }
                        else
                        {
                            current.Detalhes += Environment.NewLine + rawLine;
                        }
                    }
                }
            }

            // Adds the last entry, since no later header line exists to add it.
            if (current != null)
            {
                entries.Add(current);
            }

            return entries;
        }

        /// <summary>
        /// Builds the whole page as one string. It contains a header with machine details and
        /// per-level counts, static controls, an empty table, the entries as embedded JSON, and the
        /// inline stylesheet and script that render them.
        /// </summary>
        private static string BuildHtmlDocument(string dateStr, List<LogEntry> entries)
        {
            // Sort entries by Id descending (most recent first)
            entries = entries.OrderByDescending(e => e.Id).ToList();

            // CamelCase turns property names such as Id, Nivel and Detalhes into id, nivel and
            // detalhes, the keys the embedded script reads, so renaming a LogEntry property
            // changes the key the page sees. The relaxed encoder leaves characters such as < and
            // accented letters unescaped, which is why the replacement below is needed.
            var serializerOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // Inside a script element, the text </script> would end the element early, so every </
            // becomes <\/. In JSON, \/ is just an escaped slash, so JSON.parse in the page yields
            // the original strings.
            string jsonData = JsonSerializer.Serialize(entries, serializerOptions).Replace("</", "<\\/");

            // Only an eight-character string that parses as yyyyMMdd is reformatted, as
            // day/month/year followed by the pt-BR weekday name; any other string is shown as
            // given.
            string displayDate = dateStr;
            if (dateStr.Length == 8 && DateTime.TryParseExact(dateStr, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var dt))
            {
                displayDate = dt.ToString("dd/MM/yyyy (dddd)", new System.Globalization.CultureInfo("pt-BR"));
            }

            // Host and build details shown in the header; a null App.Maquina_UUID appears as N/A.
            string hostName = Environment.MachineName;
            string osVer = Environment.OSVersion.ToString();
            string maquinaUuid = App.Maquina_UUID ?? "N/A";
            string ambiente = EnvironmentConfig.CurrentEnvironment.ToString().ToUpperInvariant();
            string version = Config.GetCurrentVersion();
            // The moment of generation, not the time of the latest entry; the header labels it as
            // the last update.
            string genTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            // The cards are counted over all entries. The error card counts ERRO and CRITICO
            // together and the info card counts INFO and DEBUG together, so an entry with any
            // other level counts only toward the total. These numbers are fixed in the HTML; the
            // script never recomputes them.
            int total = entries.Count;
            int errors = entries.Count(e => e.Nivel == "ERRO" || e.Nivel == "CRITICO");
            int warnings = entries.Count(e => e.Nivel == "AVISO");
            int successes = entries.Count(e => e.Nivel == "SUCESSO");
            int audits = entries.Count(e => e.Nivel == "AUDITORIA");
            int infos = entries.Count(e => e.Nivel == "INFO" || e.Nivel == "DEBUG");

            // Initial capacity only; the builder grows past it for large logs.
            StringBuilder sb = new StringBuilder(100000);
            sb.AppendLine("<!DOCTYPE html>");
            // The page starts in the dark theme; on load the script applies the theme saved in
            // localStorage, if there is one.
            sb.AppendLine("<html lang=\"pt-BR\" data-theme=\"dark\">");
            sb.AppendLine("<head>");
            sb.AppendLine("  <meta charset=\"UTF-8\">");
            sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            sb.AppendLine($"  <title>ZaltaTo Log - {dateStr} - Lanbevan Data Center</title>");
            sb.AppendLine(@"  <style>");
            // The CSS text goes straight into the style element unchanged.
            sb.AppendLine(GetEmbeddedCss());
            sb.AppendLine("  </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            sb.AppendLine("  <header class=\"zaltato-header\">");
            sb.AppendLine("    <div class=\"header-left\">");
            sb.AppendLine("      <div class=\"logo-box\">");
            sb.AppendLine("        <svg class=\"logo-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"/><path d=\"M9 12l2 2 4-4\"/></svg>");
            sb.AppendLine("      </div>");
            sb.AppendLine("      <div>");
            sb.AppendLine("        <div class=\"header-title-row\">");
            sb.AppendLine("          <h1>BriveVo &amp; Service — Visualizador de Logs</h1>");
            // The lower-cased environment name becomes a CSS class. Only env-producao and
            // env-homologacao have colour rules, so any other name gets the plain badge.
            sb.AppendLine($"          <span class=\"badge-env env-{ambiente.ToLowerInvariant()}\">{ambiente}</span>");
            sb.AppendLine($"          <span class=\"badge-version\">v{version}</span>");
            sb.AppendLine("        </div>");
            // The time shown here changes only when a newly generated page is loaded.
            sb.AppendLine($"        <div class=\"header-sub\">Host: <strong>{hostName}</strong> &bull; UUID: <code>{maquinaUuid}</code> &bull; Data: <strong>{displayDate}</strong> &bull; Atualizado às: <span id=\"lblGenTime\">{genTime}</span></div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"header-right\">");
            // btnRefresh and btnRefreshBar share one handler that reloads the page. New entries
            // appear only if the HTML file has been regenerated since it was last loaded.
            sb.AppendLine("      <button id=\"btnRefresh\" class=\"btn-header btn-primary\" title=\"Recarregar e atualizar o log agora\">🔄 Atualizar Log</button>");
            // The script keeps the checked state in sessionStorage, so after each five-second
            // reload the checkbox turns itself back on in the same tab.
            sb.AppendLine("      <label class=\"auto-refresh-label\" title=\"Atualiza automaticamente a cada 5 segundos\"><input type=\"checkbox\" id=\"chkAutoRefresh\"> Auto (5s)</label>");
            sb.AppendLine("      <button id=\"btnThemeToggle\" class=\"btn-header\" title=\"Alternar Tema Escuro / Claro\">🌓 Tema</button>");
            // The script's CSV export separates fields with semicolons, wraps text fields in
            // double quotes with inner quotes doubled, ends rows with CRLF, and covers every
            // filtered entry on all pages.
            sb.AppendLine("      <button id=\"btnExportCsv\" class=\"btn-header\" title=\"Exportar para CSV (Excel)\">📊 Exportar CSV</button>");
            // Exports the filtered entries pretty-printed with a two-space indent, using the same
            // camelCase keys as the embedded data.
            sb.AppendLine("      <button id=\"btnExportJson\" class=\"btn-header\" title=\"Exportar para JSON\">📦 Exportar JSON</button>");
            // Copies each filtered entry as one bracketed line, with its detalhes on the lines
            // that follow.
            sb.AppendLine("      <button id=\"btnCopyFiltered\" class=\"btn-header\" title=\"Copiar Registros Filtrados para a Área de Transferência\">📋 Copiar Linhas</button>");
            // The script swaps the .html suffix of the page's own URL path for .log and opens that
            // path. This finds the log because GenerateForDate writes the page beside it under the
            // same base name.
            sb.AppendLine("      <button id=\"btnDownloadRaw\" class=\"btn-header\" title=\"Baixar Arquivo .log puro\">📄 Log Puro (.log)</button>");
            sb.AppendLine("    </div>");
            sb.AppendLine("  </header>");

            sb.AppendLine("  <div class=\"stats-grid\">");
            // Each card calls setFilterLevel, a top-level function of the embedded script and so
            // reachable from inline handlers. Passing ERRO filters ERRO and CRITICO together,
            // matching how this card is counted.
            sb.AppendLine("    <div class=\"stat-card card-total\" onclick=\"setFilterLevel('ALL')\" title=\"Clique para ver todos\">");
            sb.AppendLine("      <div class=\"stat-num\" id=\"statTotal\">" + total + "</div>");
            sb.AppendLine("      <div class=\"stat-label\">Total de Registros</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"stat-card card-error\" onclick=\"setFilterLevel('ERRO')\" title=\"Clique para filtrar erros\">");
            sb.AppendLine("      <div class=\"stat-num\" id=\"statErrors\">" + errors + "</div>");
            sb.AppendLine("      <div class=\"stat-label\">🚨 Erros &amp; Críticos</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"stat-card card-warning\" onclick=\"setFilterLevel('AVISO')\" title=\"Clique para filtrar avisos\">");
            sb.AppendLine("      <div class=\"stat-num\" id=\"statWarnings\">" + warnings + "</div>");
            sb.AppendLine("      <div class=\"stat-label\">⚠️ Avisos</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"stat-card card-audit\" onclick=\"setFilterLevel('AUDITORIA')\" title=\"Clique para filtrar ações\">");
            sb.AppendLine("      <div class=\"stat-num\" id=\"statAudits\">" + audits + "</div>");
            sb.AppendLine("      <div class=\"stat-label\">🛡️ Auditoria &amp; Ações</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"stat-card card-success\" onclick=\"setFilterLevel('SUCESSO')\" title=\"Clique para filtrar sucessos\">");
            sb.AppendLine("      <div class=\"stat-num\" id=\"statSuccesses\">" + successes + "</div>");
            sb.AppendLine("      <div class=\"stat-label\">✅ Sucessos</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"stat-card card-info\" onclick=\"setFilterLevel('INFO')\" title=\"Clique para filtrar informações\">");
            sb.AppendLine("      <div class=\"stat-num\" id=\"statInfos\">" + infos + "</div>");
            sb.AppendLine("      <div class=\"stat-label\">ℹ️ Informações</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("  </div>");

            // The search, module, session and problem filters all feed applyFilters in the script,
            // which combines them with AND.
            sb.AppendLine("  <div class=\"controls-bar\">");
            sb.AppendLine("    <div class=\"search-box\">");
            sb.AppendLine("      <svg class=\"search-icon\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"11\" cy=\"11\" r=\"8\"/><line x1=\"21\" y1=\"21\" x2=\"16.65\" y2=\"16.65\"/></svg>");
            // The script matches the lower-cased, trimmed query as a substring of mensagem, metodo
            // and detalhes, and of the PID taken as text.
            sb.AppendLine("      <input type=\"text\" id=\"txtSearch\" placeholder=\"Buscar por texto, método, PID, código sc.exe, erro...\" autocomplete=\"off\">");
            // The script shows this button only while the search box holds text.
            sb.AppendLine("      <button id=\"btnClearSearch\" class=\"btn-clear\" title=\"Limpar busca\">&times;</button>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"filter-group\">");
            sb.AppendLine("      <button id=\"btnRefreshBar\" class=\"btn-header btn-primary\" title=\"Recarregar e atualizar registros agora\">🔄 Atualizar Log</button>");
            // Starts active because the script starts with newest first. A click flips sortDesc,
            // re-sorts allLogs by id and reapplies the filters, which returns to page one.
            sb.AppendLine("      <button id=\"btnToggleSort\" class=\"btn-toggle active\" title=\"Alternar ordenação (Mais recentes primeiro / Mais antigos primeiro)\">⬇️ Mais Recentes Primeiro</button>");
            // Only the all-modules option is written here. The script adds one option per metodo
            // value with its count, grouping a missing metodo under Geral.
            sb.AppendLine("      <select id=\"selModule\" class=\"ctrl-select\" title=\"Filtrar por Módulo/Método\"><option value=\"\">Todos os Módulos</option></select>");
            sb.AppendLine("      <select id=\"selSession\" class=\"ctrl-select\" title=\"Filtrar por Origem/Sessão\">");
            sb.AppendLine("        <option value=\"\">Todas as Sessões</option>");
            // The script matches value 0 to a sessionId of exactly 0 and value 1 to every other
            // sessionId.
            sb.AppendLine("        <option value=\"0\">Sessão 0 (Serviço Windows)</option>");
            sb.AppendLine("        <option value=\"1\">Sessão 1+ (Agente Tray/GUI)</option>");
            sb.AppendLine("      </select>");
            // While on, this toggle takes precedence over the level chips: only ERRO, CRITICO and
            // AVISO pass, whichever chip is active.
            sb.AppendLine("      <button id=\"btnOnlyProblems\" class=\"btn-toggle\" title=\"Exibir apenas Erros e Avisos\">⚡ Apenas Problemas</button>");
            sb.AppendLine("      <button id=\"btnResetFilters\" class=\"btn-action\">Resetar Filtros</button>");
            sb.AppendLine("    </div>");
            
            // A click opens the hidden file input. Dropping or choosing a file parses it in the
            // browser and replaces the entries shown, without touching the file on disk or the
            // header counts.
            sb.AppendLine("    <div class=\"drag-drop-zone\" id=\"dropZone\" title=\"Arraste e solte outro arquivo .log aqui para visualizar\">");
            sb.AppendLine("      <span>📥 Arraste outro arquivo .log</span>");
            sb.AppendLine("      <input type=\"file\" id=\"fileInput\" accept=\".log,.txt\" style=\"display:none;\">");
            sb.AppendLine("    </div>");
            sb.AppendLine("  </div>");

            // Each chip's data-level is the value passed to setFilterLevel; ALL turns level
            // filtering off.
            sb.AppendLine("  <div class=\"chips-bar\" id=\"chipsBar\">");
            sb.AppendLine("    <button class=\"chip active\" data-level=\"ALL\">Todos</button>");
            sb.AppendLine("    <button class=\"chip chip-err\" data-level=\"ERRO\">Erros &amp; Críticos</button>");
            sb.AppendLine("    <button class=\"chip chip-warn\" data-level=\"AVISO\">Avisos</button>");
            sb.AppendLine("    <button class=\"chip chip-audit\" data-level=\"AUDITORIA\">Auditoria</button>");
            sb.AppendLine("    <button class=\"chip chip-succ\" data-level=\"SUCESSO\">Sucesso</button>");
            sb.AppendLine("    <button class=\"chip chip-info\" data-level=\"INFO\">Info</button>");
            sb.AppendLine("  </div>");

            sb.AppendLine("  <div class=\"table-info-bar\">");
            sb.AppendLine("    <div id=\"recordCounter\">Carregando registros...</div>");
            sb.AppendLine("    <div class=\"pagination-ctrl\">");
            sb.AppendLine("      <label for=\"selPageSize\">Por página:</label>");
            // The option values are read with parseInt; -1 means one page holding every filtered
            // entry.
            sb.AppendLine("      <select id=\"selPageSize\">");
            sb.AppendLine("        <option value=\"100\">100</option>");
            sb.AppendLine("        <option value=\"250\">250</option>");
            sb.AppendLine("        <option value=\"500\">500</option>");
            sb.AppendLine("        <option value=\"1000\">1000</option>");
            sb.AppendLine("        <option value=\"-1\">Todos</option>");
            sb.AppendLine("      </select>");
            // The script disables first and previous on page one and next and last on the final
            // page; with no results the label reads 0 / 0.
            sb.AppendLine("      <button id=\"btnFirstPage\" class=\"btn-page\" title=\"Primeira Página\">&laquo;</button>");
            sb.AppendLine("      <button id=\"btnPrevPage\" class=\"btn-page\" title=\"Página Anterior\">&lsaquo;</button>");
            sb.AppendLine("      <span id=\"lblPageNav\">1 / 1</span>");
            sb.AppendLine("      <button id=\"btnNextPage\" class=\"btn-page\" title=\"Próxima Página\">&rsaquo;</button>");
            sb.AppendLine("      <button id=\"btnLastPage\" class=\"btn-page\" title=\"Última Página\">&raquo;</button>");
            sb.AppendLine("    </div>");
            sb.AppendLine("  </div>");

            // The placeholder row stays until renderTable replaces the tbody contents on
            // DOMContentLoaded. The seven header cells match the seven cells of each rendered row
            // and the colspan of the empty-state row.
            sb.AppendLine("  <div class=\"table-container\">");
            sb.AppendLine("    <table class=\"log-table\" id=\"logTable\">");
            sb.AppendLine("      <thead>");
            sb.AppendLine("        <tr>");
            sb.AppendLine("          <th class=\"col-id\">#</th>");
            sb.AppendLine("          <th class=\"col-time\">Horário</th>");
            sb.AppendLine("          <th class=\"col-level\">Nível</th>");
            sb.AppendLine("          <th class=\"col-source\">Origem</th>");
            sb.AppendLine("          <th class=\"col-module\">Módulo</th>");
            sb.AppendLine("          <th class=\"col-msg\">Mensagem &amp; Diagnóstico</th>");
            sb.AppendLine("          <th class=\"col-act\">Ação</th>");
            sb.AppendLine("        </tr>");
            sb.AppendLine("      </thead>");
            sb.AppendLine("      <tbody id=\"logTbody\">");
            sb.AppendLine("        <tr><td colspan=\"7\" class=\"text-center\">Carregando eventos...</td></tr>");
            sb.AppendLine("      </tbody>");
            sb.AppendLine("    </table>");
            sb.AppendLine("  </div>");

            sb.AppendLine("  <footer class=\"zaltato-footer\">");
            sb.AppendLine("    <div>ZaltaTo Data Protection &bull; Lanbevan Data Center LTDA &bull; Rastreabilidade e Auditoria Contínua</div>");
            sb.AppendLine("    <div>Formato compatível com SIEM, ElasticSearch e Auditoria Externa</div>");
            sb.AppendLine("  </footer>");

            // showToast writes messages into this element and hides it again three seconds later.
            sb.AppendLine("  <div id=\"toast\" class=\"toast\"></div>");

            // Type application/json keeps the browser from running this block; the script reads
            // its textContent and parses it.
            sb.AppendLine($"  <script id=\"logData\" type=\"application/json\">{jsonData}</script>");
            sb.AppendLine("  <script>");
            sb.AppendLine(GetEmbeddedJs());
            sb.AppendLine("  </script>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        /// <summary>
        /// The stylesheet is a C# verbatim string, in which each doubled quote stands for one quote
        /// in the CSS. Colours are custom properties on :root for the dark theme. A
        /// [data-theme=light] block overrides the backgrounds and text colours but not the level
        /// text colours, which carry over. Badge classes are named lvl- plus the level text,
        /// matching what the script builds from nivel, so a level without its own rule gets only
        /// the base badge look.
        /// </summary>
        private static string GetEmbeddedCss()
        {
            // .btn-clear starts hidden, and the script adds or removes .dragover, .row-error and
            // .row-warning, so renaming any of these classes needs the matching change in the
            // script.
            return @"
:root {
  --bg-body: #0F172A;
  --bg-card: #1E293B;
  --bg-card-hover: #334155;
  --bg-table-header: #1E293B;
  --bg-row-alt: #162032;
  --border-color: #334155;
  --text-main: #F8FAFC;
  --text-muted: #94A3B8;
  --accent: #3B82F6;
  --accent-hover: #2563EB;
  
  --lvl-critical: #DC2626;
  --lvl-critical-bg: rgba(220, 38, 38, 0.18);
  --lvl-error: #EF4444;
  --lvl-error-bg: rgba(239, 68, 68, 0.15);
  --lvl-warning: #F59E0B;
  --lvl-warning-bg: rgba(245, 158, 11, 0.15);
  --lvl-success: #10B981;
  --lvl-success-bg: rgba(16, 185, 129, 0.15);
  --lvl-audit: #8B5CF6;
  --lvl-audit-bg: rgba(139, 92, 246, 0.15);
  --lvl-info: #0284C7;
  --lvl-info-bg: rgba(2, 132, 199, 0.15);
  --lvl-debug: #64748B;
  --lvl-debug-bg: rgba(100, 116, 139, 0.15);
}

[data-theme=""light""] {
  --bg-body: #F1F5F9;
  --bg-card: #FFFFFF;
  --bg-card-hover: #F8FAFC;
  --bg-table-header: #E2E8F0;
  --bg-row-alt: #F8FAFC;
  --border-color: #CBD5E1;
  --text-main: #0F172A;
  --text-muted: #64748B;
  --accent: #2563EB;
  --accent-hover: #1D4ED8;
  
  --lvl-critical-bg: #FEE2E2;
  --lvl-error-bg: #FEE2E2;
  --lvl-warning-bg: #FEF3C7;
  --lvl-success-bg: #D1FAE5;
  --lvl-audit-bg: #EDE9FE;
  --lvl-info-bg: #E0F2FE;
  --lvl-debug-bg: #F1F5F9;
}

* { box-sizing: border-box; margin: 0; padding: 0; }
body {
  font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background-color: var(--bg-body);
  color: var(--text-main);
  line-height: 1.5;
  font-size: 13px;
  padding: 16px 24px;
}

/* Header */
.zaltato-header {
  display: flex;
  justify-content: space-between;
  align-items: center;
  background: var(--bg-card);
  padding: 16px 20px;
  border-radius: 10px;
  border: 1px solid var(--border-color);
  box-shadow: 0 4px 6px -1px rgba(0,0,0,0.1);
  margin-bottom: 16px;
  flex-wrap: wrap;
  gap: 16px;
}
.header-left { display: flex; align-items: center; gap: 14px; }
.logo-box {
  width: 44px; height: 44px;
  background: linear-gradient(135deg, #1E40AF, #3B82F6);
  border-radius: 8px;
  display: flex; align-items: center; justify-content: center;
  color: white; flex-shrink: 0;
}
.logo-svg { width: 26px; height: 26px; }
.header-title-row { display: flex; align-items: center; gap: 10px; flex-wrap: wrap; }
.header-title-row h1 { font-size: 18px; font-weight: 700; color: var(--text-main); }
.header-sub { font-size: 12px; color: var(--text-muted); margin-top: 2px; }
.header-sub code { background: rgba(0,0,0,0.2); padding: 2px 6px; border-radius: 4px; font-family: monospace; font-size: 11px; }

.badge-env { font-size: 10px; font-weight: 700; padding: 2px 8px; border-radius: 12px; text-transform: uppercase; }
.env-producao { background: #065F46; color: #A7F3D0; }
.env-homologacao { background: #92400E; color: #FDE68A; }
.badge-version { font-size: 11px; background: rgba(148, 163, 184, 0.2); color: var(--text-muted); padding: 2px 8px; border-radius: 12px; }

.header-right { display: flex; gap: 8px; align-items: center; flex-wrap: wrap; }
.btn-header {
  background: var(--bg-card);
  color: var(--text-main);
  border: 1px solid var(--border-color);
  padding: 6px 12px;
  border-radius: 6px;
  cursor: pointer;
  font-size: 12px;
  font-weight: 500;
  transition: all 0.15s ease;
}
.btn-header:hover { background: var(--bg-card-hover); border-color: var(--accent); }
.btn-primary { background: var(--accent); color: white; border-color: var(--accent); }
.btn-primary:hover { background: var(--accent-hover); }

.auto-refresh-label {
  display: flex;
  align-items: center;
  gap: 6px;
  font-size: 11px;
  color: var(--text-muted);
  cursor: pointer;
  background: var(--bg-card);
  border: 1px solid var(--border-color);
  padding: 5px 10px;
  border-radius: 6px;
  user-select: none;
  font-weight: 500;
  transition: all 0.15s;
}
.auto-refresh-label:hover { border-color: var(--accent); color: var(--text-main); }
.auto-refresh-label input { cursor: pointer; accent-color: var(--accent); }

/* KPI Grid */
.stats-grid {
  display: grid;
  grid-template-columns: repeat(auto-fit, minmax(140px, 1fr));
  gap: 12px;
  margin-bottom: 16px;
}
.stat-card {
  background: var(--bg-card);
  border: 1px solid var(--border-color);
  padding: 12px 16px;
  border-radius: 8px;
  cursor: pointer;
  transition: transform 0.15s, border-color 0.15s, box-shadow 0.15s;
  user-select: none;
}
.stat-card:hover { transform: translateY(-2px); box-shadow: 0 4px 12px rgba(0,0,0,0.15); border-color: var(--accent); }
.stat-num { font-size: 22px; font-weight: 700; }
.stat-label { font-size: 11px; color: var(--text-muted); font-weight: 500; margin-top: 2px; }

.card-total .stat-num { color: var(--text-main); }
.card-error .stat-num { color: var(--lvl-error); }
.card-warning .stat-num { color: var(--lvl-warning); }
.card-audit .stat-num { color: var(--lvl-audit); }
.card-success .stat-num { color: var(--lvl-success); }
.card-info .stat-num { color: var(--lvl-info); }

/* Controls Bar */
.controls-bar {
  display: flex;
  gap: 12px;
  background: var(--bg-card);
  border: 1px solid var(--border-color);
  padding: 10px 16px;
  border-radius: 8px;
  margin-bottom: 10px;
  align-items: center;
  flex-wrap: wrap;
}
.search-box {
  display: flex;
  align-items: center;
  background: var(--bg-body);
  border: 1px solid var(--border-color);
  border-radius: 6px;
  padding: 4px 10px;
  flex: 1;
  min-width: 250px;
}
.search-icon { width: 16px; height: 16px; color: var(--text-muted); margin-right: 8px; }
.search-box input {
  background: transparent;
  border: none;
  color: var(--text-main);
  outline: none;
  font-size: 13px;
  width: 100%;
}
.btn-clear { background: none; border: none; color: var(--text-muted); font-size: 16px; cursor: pointer; display: none; }

.filter-group { display: flex; gap: 8px; align-items: center; flex-wrap: wrap; }
.ctrl-select {
  background: var(--bg-body);
  color: var(--text-main);
  border: 1px solid var(--border-color);
  border-radius: 6px;
  padding: 6px 10px;
  font-size: 12px;
  outline: none;
}
.btn-toggle {
  background: var(--bg-body);
  color: var(--text-main);
  border: 1px solid var(--border-color);
  padding: 6px 12px;
  border-radius: 6px;
  font-size: 12px;
  cursor: pointer;
}
.btn-toggle.active { background: #991B1B; color: white; border-color: #DC2626; }
.btn-action {
  background: transparent;
  color: var(--text-muted);
  border: 1px dashed var(--border-color);
  padding: 6px 12px;
  border-radius: 6px;
  font-size: 12px;
  cursor: pointer;
}
.btn-action:hover { color: var(--text-main); border-color: var(--text-main); }

.drag-drop-zone {
  border: 1px dashed var(--border-color);
  border-radius: 6px;
  padding: 6px 14px;
  font-size: 11px;
  color: var(--text-muted);
  cursor: pointer;
  transition: all 0.15s;
  display: flex; align-items: center;
}
.drag-drop-zone:hover, .drag-drop-zone.dragover { border-color: var(--accent); color: var(--accent); background: rgba(59,130,246,0.08); }

/* Chips */
.chips-bar { display: flex; gap: 6px; margin-bottom: 12px; flex-wrap: wrap; }
.chip {
  background: var(--bg-card);
  border: 1px solid var(--border-color);
  color: var(--text-muted);
  padding: 4px 12px;
  border-radius: 16px;
  font-size: 11px;
  cursor: pointer;
  transition: all 0.15s;
  font-weight: 500;
}
.chip:hover { border-color: var(--accent); color: var(--text-main); }
.chip.active { background: var(--accent); color: white; border-color: var(--accent); }
.chip-err.active { background: var(--lvl-error); border-color: var(--lvl-error); }
.chip-warn.active { background: var(--lvl-warning); border-color: var(--lvl-warning); color: #000; }
.chip-audit.active { background: var(--lvl-audit); border-color: var(--lvl-audit); }
.chip-succ.active { background: var(--lvl-success); border-color: var(--lvl-success); }
.chip-info.active { background: var(--lvl-info); border-color: var(--lvl-info); }

/* Table Info Bar */
.table-info-bar {
  display: flex;
  justify-content: space-between;
  align-items: center;
  font-size: 12px;
  color: var(--text-muted);
  margin-bottom: 8px;
  padding: 0 4px;
  flex-wrap: wrap;
  gap: 8px;
}
.pagination-ctrl { display: flex; align-items: center; gap: 6px; }
.pagination-ctrl select {
  background: var(--bg-card);
  color: var(--text-main);
  border: 1px solid var(--border-color);
  border-radius: 4px;
  padding: 2px 6px;
  font-size: 11px;
}
.btn-page {
  background: var(--bg-card);
  border: 1px solid var(--border-color);
  color: var(--text-main);
  padding: 3px 8px;
  border-radius: 4px;
  cursor: pointer;
}
.btn-page:hover:not(:disabled) { background: var(--bg-card-hover); border-color: var(--accent); }
.btn-page:disabled { opacity: 0.4; cursor: not-allowed; }

/* Table */
.table-container {
  background: var(--bg-card);
  border: 1px solid var(--border-color);
  border-radius: 8px;
  overflow-x: auto;
  box-shadow: 0 4px 6px -1px rgba(0,0,0,0.1);
  min-height: 400px;
}
.log-table {
  width: 100%;
  border-collapse: collapse;
  text-align: left;
}
.log-table th {
  background: var(--bg-table-header);
  color: var(--text-muted);
  font-weight: 600;
  padding: 10px 12px;
  font-size: 11px;
  text-transform: uppercase;
  letter-spacing: 0.5px;
  border-bottom: 1px solid var(--border-color);
  position: sticky;
  top: 0;
  z-index: 10;
}
.log-table td {
  padding: 8px 12px;
  border-bottom: 1px solid var(--border-color);
  vertical-align: top;
  font-size: 12px;
}
.log-table tr:hover { background-color: var(--bg-card-hover); }

.col-id { width: 45px; color: var(--text-muted); font-family: monospace; font-size: 11px; }
.col-time { width: 105px; font-family: monospace; font-size: 11px; color: var(--text-muted); white-space: nowrap; }
.col-level { width: 95px; }
.col-source { width: 140px; }
.col-module { width: 130px; }
.col-msg { }
.col-act { width: 45px; text-align: center; }

/* Badges */
.badge-lvl {
  display: inline-block;
  font-size: 10px;
  font-weight: 700;
  padding: 2px 6px;
  border-radius: 4px;
  letter-spacing: 0.4px;
  text-align: center;
}
.lvl-CRITICO { background: var(--lvl-critical-bg); color: var(--lvl-critical); border: 1px solid var(--lvl-critical); }
.lvl-ERRO { background: var(--lvl-error-bg); color: var(--lvl-error); }
.lvl-AVISO { background: var(--lvl-warning-bg); color: var(--lvl-warning); }
.lvl-SUCESSO { background: var(--lvl-success-bg); color: var(--lvl-success); }
.lvl-AUDITORIA { background: var(--lvl-audit-bg); color: var(--lvl-audit); }
.lvl-INFO { background: var(--lvl-info-bg); color: var(--lvl-info); }
.lvl-DEBUG { background: var(--lvl-debug-bg); color: var(--lvl-debug); }

.badge-source {
  font-size: 11px;
  background: rgba(148,163,184,0.1);
  color: var(--text-muted);
  padding: 2px 6px;
  border-radius: 4px;
  display: inline-block;
}
.source-service { color: #38BDF8; font-weight: 600; }
.source-user { color: #A78BFA; }

.tag-module {
  font-family: monospace;
  font-size: 11px;
  color: #38BDF8;
  background: rgba(56,189,248,0.1);
  padding: 2px 6px;
  border-radius: 4px;
  display: inline-block;
}

/* Linha de Log destacada */
.row-error { background-color: rgba(239,68,68,0.06); }
.row-warning { background-color: rgba(245,158,11,0.05); }

/* Detalhes de Mensagem / Stack Trace */
.msg-text { word-break: break-word; }
.msg-details-toggle {
  display: inline-block;
  margin-top: 4px;
  font-size: 11px;
  color: var(--accent);
  cursor: pointer;
  text-decoration: underline;
}
.msg-details-box {
  margin-top: 6px;
  padding: 8px 12px;
  background: rgba(0,0,0,0.3);
  border-left: 3px solid var(--accent);
  border-radius: 4px;
  font-family: monospace;
  font-size: 11px;
  white-space: pre-wrap;
  word-break: break-word;
  color: var(--text-muted);
  max-height: 250px;
  overflow-y: auto;
}

.btn-icon {
  background: transparent;
  border: none;
  color: var(--text-muted);
  cursor: pointer;
  padding: 4px;
  border-radius: 4px;
}
.btn-icon:hover { color: var(--text-main); background: var(--bg-card); }

/* Toast */
.toast {
  position: fixed;
  bottom: 24px;
  right: 24px;
  background: #1E293B;
  color: white;
  border: 1px solid var(--accent);
  padding: 10px 18px;
  border-radius: 6px;
  box-shadow: 0 10px 15px -3px rgba(0,0,0,0.3);
  display: none;
  z-index: 1000;
  font-size: 12px;
}

/* Footer */
.zaltato-footer {
  margin-top: 20px;
  display: flex;
  justify-content: space-between;
  font-size: 11px;
  color: var(--text-muted);
  padding: 0 4px;
  flex-wrap: wrap;
  gap: 8px;
}

.text-center { text-align: center; }
";
        }

        /// <summary>
        /// The viewer script is also a verbatim string, with doubled quotes standing for single
        /// double quotes. On DOMContentLoaded it parses the embedded JSON into allLogs (an empty
        /// list if parsing fails), sorts by id, applies the saved theme, fills the module list,
        /// wires the controls and calls applyFilters. applyFilters rebuilds filteredLogs from
        /// allLogs and resets to page one, then renderTable draws only the current slice. Every
        /// filter change, sort toggle or dropped file goes through that pair.
        /// </summary>
        private static string GetEmbeddedJs()
        {
            // Paging example: 250 filtered entries at page size 100 give ceil(250/100) = 3 pages,
            // and page 3 shows entries 201 to 250. For a dropped file, the level is guessed from
            // words in the message, checked in the order ERRO, AVISO, SUCESSO, AUDITORIA, with
            // INFO as the default. So a message containing both FALHA and SUCESSO counts as ERRO.
            // escapeHtml replaces & first so the entities it adds are not escaped again.
            return @"
let allLogs = [];
let filteredLogs = [];
let currentLevel = 'ALL';
let currentPage = 1;
let pageSize = 100;
let onlyProblems = false;
let sortDesc = true;

document.addEventListener('DOMContentLoaded', () => {
  try {
    const raw = document.getElementById('logData').textContent;
    allLogs = JSON.parse(raw) || [];
  } catch (e) {
    allLogs = [];
  }

  // Ordenação garantida: mais recentes primeiro
  sortLogs();

  // Restaura preferência de tema
  const savedTheme = localStorage.getItem('zaltato_theme') || 'dark';
  document.documentElement.setAttribute('data-theme', savedTheme);

  initModulesDropdown();
  setupEventListeners();
  applyFilters();
});

function sortLogs() {
  allLogs.sort((a, b) => sortDesc ? (b.id - a.id) : (a.id - b.id));
}

function initModulesDropdown() {
  const sel = document.getElementById('selModule');
  const modCounts = {};
  allLogs.forEach(l => {
    const m = l.metodo || 'Geral';
    modCounts[m] = (modCounts[m] || 0) + 1;
  });

  const sortedMods = Object.keys(modCounts).sort();
  sel.length = 1; // only 'Todos os Módulos' stays from an earlier file
  sortedMods.forEach(m => {
    const opt = document.createElement('option');
    opt.value = m;
    opt.textContent = `${m} (${modCounts[m]})`;
    sel.appendChild(opt);
  });
}

function setupEventListeners() {
  // Botões de Atualizar Log
  const triggerRefresh = () => {
    showToast('Recarregando registros...');
    setTimeout(() => { window.location.reload(); }, 200);
  };
  const btnRefresh = document.getElementById('btnRefresh');
  if (btnRefresh) btnRefresh.addEventListener('click', triggerRefresh);
  const btnRefreshBar = document.getElementById('btnRefreshBar');
  if (btnRefreshBar) btnRefreshBar.addEventListener('click', triggerRefresh);

  // Auto-Refresh (5s)
  const chkAuto = document.getElementById('chkAutoRefresh');
  let autoTimer = null;
  if (chkAuto) {
    chkAuto.addEventListener('change', () => {
      if (chkAuto.checked) {
        sessionStorage.setItem('zaltato_auto_refresh', 'true');
        autoTimer = setInterval(() => { window.location.reload(); }, 5000);
        showToast('Auto-atualização ativada (5s)');
      } else {
        sessionStorage.removeItem('zaltato_auto_refresh');
        if (autoTimer) clearInterval(autoTimer);
        showToast('Auto-atualização desativada');
      }
    });

    if (sessionStorage.getItem('zaltato_auto_refresh') === 'true') {
      chkAuto.checked = true;
      autoTimer = setInterval(() => { window.location.reload(); }, 5000);
    }
  }

  // Alternador de Ordenação
  const btnSort = document.getElementById('btnToggleSort');
  if (btnSort) {
    btnSort.addEventListener('click', () => {
      sortDesc = !sortDesc;
      btnSort.textContent = sortDesc ? '⬇️ Mais Recentes Primeiro' : '⬆️ Mais Antigos Primeiro';
      btnSort.classList.toggle('active', sortDesc);
      sortLogs();
      applyFilters();
      showToast(sortDesc ? 'Ordenado: Mais recentes primeiro' : 'Ordenado: Mais antigos primeiro');
    });
  }

  // Tema
  document.getElementById('btnThemeToggle').addEventListener('click', () => {
    const cur = document.documentElement.getAttribute('data-theme');
    const next = cur === 'dark' ? 'light' : 'dark';
    document.documentElement.setAttribute('data-theme', next);
    localStorage.setItem('zaltato_theme', next);
  });

  // Busca textual
  const txtSearch = document.getElementById('txtSearch');
  const btnClear = document.getElementById('btnClearSearch');
  txtSearch.addEventListener('input', () => {
    btnClear.style.display = txtSearch.value ? 'inline' : 'none';
    debounce(applyFilters, 150)();
  });
  btnClear.addEventListener('click', () => {
    txtSearch.value = '';
    btnClear.style.display = 'none';
    applyFilters();
  });

  // Dropdowns
  document.getElementById('selModule').addEventListener('change', applyFilters);
  document.getElementById('selSession').addEventListener('change', applyFilters);

  // Apenas problemas
  const btnProb = document.getElementById('btnOnlyProblems');
  btnProb.addEventListener('click', () => {
    onlyProblems = !onlyProblems;
    btnProb.classList.toggle('active', onlyProblems);
    applyFilters();
  });

  // Resetar
  document.getElementById('btnResetFilters').addEventListener('click', () => {
    txtSearch.value = '';
    btnClear.style.display = 'none';
    document.getElementById('selModule').value = '';
    document.getElementById('selSession').value = '';
    onlyProblems = false;
    btnProb.classList.remove('active');
    setFilterLevel('ALL');
  });

  // Chips
  document.querySelectorAll('.chip').forEach(c => {
    c.addEventListener('click', () => {
      setFilterLevel(c.getAttribute('data-level'));
    });
  });

  // Paginação
  document.getElementById('selPageSize').addEventListener('change', (e) => {
    pageSize = parseInt(e.target.value, 10);
    currentPage = 1;
    renderTable();
  });
  document.getElementById('btnFirstPage').addEventListener('click', () => { currentPage = 1; renderTable(); });
  document.getElementById('btnPrevPage').addEventListener('click', () => { if (currentPage > 1) { currentPage--; renderTable(); } });
  document.getElementById('btnNextPage').addEventListener('click', () => {
    const totalPages = pageSize === -1 ? 1 : Math.ceil(filteredLogs.length / pageSize);
    if (currentPage < totalPages) { currentPage++; renderTable(); }
  });
  document.getElementById('btnLastPage').addEventListener('click', () => {
    const totalPages = pageSize === -1 ? 1 : Math.ceil(filteredLogs.length / pageSize);
    currentPage = totalPages;
    renderTable();
  });

  // Exportar & Copiar
  document.getElementById('btnCopyFiltered').addEventListener('click', copyFilteredLogs);
  document.getElementById('btnExportCsv').addEventListener('click', exportToCsv);
  document.getElementById('btnExportJson').addEventListener('click', exportToJson);
  document.getElementById('btnDownloadRaw').addEventListener('click', downloadRawLog);

  // Drag & Drop
  const dropZone = document.getElementById('dropZone');
  const fileInput = document.getElementById('fileInput');
  dropZone.addEventListener('click', () => fileInput.click());
  fileInput.addEventListener('change', (e) => {
    if (e.target.files.length) loadExternalLogFile(e.target.files[0]);
  });
  dropZone.addEventListener('dragover', (e) => { e.preventDefault(); dropZone.classList.add('dragover'); });
  dropZone.addEventListener('dragleave', () => dropZone.classList.remove('dragover'));
  dropZone.addEventListener('drop', (e) => {
    e.preventDefault();
    dropZone.classList.remove('dragover');
    if (e.dataTransfer.files.length) loadExternalLogFile(e.dataTransfer.files[0]);
  });
}

function setFilterLevel(lvl) {
  currentLevel = lvl;
  document.querySelectorAll('.chip').forEach(c => {
    c.classList.toggle('active', c.getAttribute('data-level') === lvl);
  });
  applyFilters();
}

function applyFilters() {
  const q = document.getElementById('txtSearch').value.toLowerCase().trim();
  const mod = document.getElementById('selModule').value;
  const sess = document.getElementById('selSession').value;

  filteredLogs = allLogs.filter(item => {
    // Nível
    if (onlyProblems) {
      if (item.nivel !== 'ERRO' && item.nivel !== 'CRITICO' && item.nivel !== 'AVISO') return false;
    } else if (currentLevel !== 'ALL') {
      if (currentLevel === 'ERRO') {
        if (item.nivel !== 'ERRO' && item.nivel !== 'CRITICO') return false;
      } else if (item.nivel !== currentLevel) {
        return false;
      }
    }

    // Módulo
    if (mod && (item.metodo || 'Geral') !== mod) return false;

    // Sessão
    if (sess !== '') {
      const isSess0 = item.sessionId === 0;
      if (sess === '0' && !isSess0) return false;
      if (sess === '1' && isSess0) return false;
    }

    // Busca textual
    if (q) {
      const matchMsg = (item.mensagem || '').toLowerCase().includes(q);
      const matchMet = (item.metodo || '').toLowerCase().includes(q);
      const matchDet = (item.detalhes || '').toLowerCase().includes(q);
      const matchPid = String(item.pid || '').includes(q);
      if (!matchMsg && !matchMet && !matchDet && !matchPid) return false;
    }

    return true;
  });

  currentPage = 1;
  renderTable();
}

function renderTable() {
  const tbody = document.getElementById('logTbody');
  tbody.innerHTML = '';

  const total = filteredLogs.length;
  const counter = document.getElementById('recordCounter');

  if (total === 0) {
    counter.textContent = `Nenhum registro encontrado (0 de ${allLogs.length})`;
    tbody.innerHTML = '<tr><td colspan=""7"" class=""text-center"" style=""padding: 30px; color: var(--text-muted);"">Nenhum evento corresponde aos filtros selecionados.</td></tr>';
    updatePagination(0, 0);
    return;
  }

  const effectivePageSize = pageSize === -1 ? total : pageSize;
  const totalPages = Math.ceil(total / effectivePageSize);
  if (currentPage > totalPages) currentPage = totalPages;

  const startIdx = (currentPage - 1) * effectivePageSize;
  const endIdx = Math.min(startIdx + effectivePageSize, total);

  counter.textContent = `Exibindo ${startIdx + 1}–${endIdx} de ${total} registros (Total no arquivo: ${allLogs.length})`;
  updatePagination(currentPage, totalPages);

  const fragment = document.createDocumentFragment();

  for (let i = startIdx; i < endIdx; i++) {
    const item = filteredLogs[i];
    const tr = document.createElement('tr');
    
    if (item.nivel === 'ERRO' || item.nivel === 'CRITICO') tr.classList.add('row-error');
    else if (item.nivel === 'AVISO') tr.classList.add('row-warning');

    const isSess0 = item.sessionId === 0;
    const sessText = isSess0 ? 'Sessão 0 (Serviço)' : (item.sessionId > 0 ? `Sessão ${item.sessionId} (Usuário)` : 'Proc');
    const sourceClass = isSess0 ? 'source-service' : 'source-user';

    let msgHtml = escapeHtml(item.mensagem || '');
    if (item.detalhes) {
      msgHtml += `<br><span class=""msg-details-toggle"" onclick=""toggleDetails(${item.id})"">Ver detalhes / saída &dtrif;</span>
                  <div class=""msg-details-box"" id=""det_${item.id}"" style=""display:none;"">${escapeHtml(item.detalhes)}</div>`;
    }

    tr.innerHTML = `
      <td class=""col-id"">${item.id}</td>
      <td class=""col-time"" title=""${escapeHtml(item.timeFormatted || '')}"">${escapeHtml(item.timeShort || '')}</td>
      <td class=""col-level""><span class=""badge-lvl lvl-${item.nivel}"">${item.nivel}</span></td>
      <td class=""col-source""><span class=""badge-source ${sourceClass}"" title=""PID: ${item.pid}"">${sessText} (PID:${item.pid})</span></td>
      <td class=""col-module""><span class=""tag-module"">${escapeHtml(item.metodo || 'Geral')}</span></td>
      <td class=""col-msg""><div class=""msg-text"">${msgHtml}</div></td>
      <td class=""col-act""><button class=""btn-icon"" onclick=""copyLine(${item.id})"" title=""Copiar este log"">📋</button></td>
    `;
    fragment.appendChild(tr);
  }

  tbody.appendChild(fragment);
}

function updatePagination(cur, total) {
  document.getElementById('lblPageNav').textContent = total > 0 ? `${cur} / ${total}` : '0 / 0';
  document.getElementById('btnFirstPage').disabled = cur <= 1;
  document.getElementById('btnPrevPage').disabled = cur <= 1;
  document.getElementById('btnNextPage').disabled = cur >= total;
  document.getElementById('btnLastPage').disabled = cur >= total;
}

window.toggleDetails = function(id) {
  const box = document.getElementById('det_' + id);
  if (!box) return;
  box.style.display = box.style.display === 'none' ? 'block' : 'none';
};

window.copyLine = function(id) {
  const item = allLogs.find(l => l.id === id);
  if (!item) return;
  const line = `[${item.timeFormatted}] [PID:${item.pid}:Sess${item.sessionId}] [${item.nivel}] [${item.metodo}] ${item.mensagem}${item.detalhes ? '\n' + item.detalhes : ''}`;
  navigator.clipboard.writeText(line).then(() => showToast('Linha de log copiada!'));
};

function copyFilteredLogs() {
  if (filteredLogs.length === 0) {
    showToast('Nenhum registro para copiar.');
    return;
  }
  const text = filteredLogs.map(item => 
    `[${item.timeFormatted}] [PID:${item.pid}:Sess${item.sessionId}] [${item.nivel}] [${item.metodo}] ${item.mensagem}${item.detalhes ? '\n' + item.detalhes : ''}`
  ).join('\n');

  navigator.clipboard.writeText(text).then(() => {
    showToast(`${filteredLogs.length} linhas copiadas com sucesso!`);
  });
}

function exportToCsv() {
  if (filteredLogs.length === 0) return showToast('Nenhum registro para exportar.');
  let csv = 'ID;Timestamp;Nivel;PID;Sessao;Metodo;Mensagem;Detalhes\r\n';
  filteredLogs.forEach(i => {
    const esc = (txt) => '""' + (txt || '').replace(/""/g, '""""') + '""';
    csv += `${i.id};${esc(i.timeFormatted)};${esc(i.nivel)};${i.pid};${i.sessionId};${esc(i.metodo)};${esc(i.mensagem)};${esc(i.detalhes)}\r\n`;
  });
  downloadBlob(csv, 'text/csv;charset=utf-8;', 'zaltato_logs.csv');
  showToast('Arquivo CSV exportado com sucesso.');
}

function exportToJson() {
  if (filteredLogs.length === 0) return showToast('Nenhum registro para exportar.');
  const jsonStr = JSON.stringify(filteredLogs, null, 2);
  downloadBlob(jsonStr, 'application/json', 'zaltato_logs.json');
  showToast('Arquivo JSON exportado com sucesso.');
}

function downloadRawLog() {
  const currentPath = window.location.pathname;
  const rawPath = currentPath.replace(/\.html$/i, '.log');
  window.open(rawPath, '_blank');
}

function downloadBlob(content, mimeType, filename) {
  const blob = new Blob([content], { type: mimeType });
  const url = URL.createObjectURL(blob);
  const a = document.createElement('a');
  a.href = url;
  a.download = filename;
  document.body.appendChild(a);
  a.click();
  document.body.removeChild(a);
  URL.revokeObjectURL(url);
}

function loadExternalLogFile(file) {
  const reader = new FileReader();
  reader.onload = (e) => {
    const text = e.target.result;
    parseLogTextClientSide(text, file.name);
  };
  reader.readAsText(file);
}

function parseLogTextClientSide(text, fileName) {
  const lines = text.split(/\r?\n/);
  const parsedEntries = [];
  let idx = 1;

  const stdRegex = /^\[(\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\.\d{3})\]\s+\[PID:(\d+):Sess(-?\d+)\]\s+\[([^\]]+)\]\s+(.*)$/;
  let cur = null;

  lines.forEach(l => {
    if (!l.trim()) return;
    const m = stdRegex.exec(l);
    if (m) {
      if (cur) parsedEntries.push(cur);
      const timeStr = m[1];
      const pid = parseInt(m[2], 10);
      const sess = parseInt(m[3], 10);
      const met = m[4];
      const msg = m[5];

      let niv = 'INFO';
      const up = msg.toUpperCase();
      if (up.includes('ERRO') || up.includes('EXCEPTION') || up.includes('FALHA')) niv = 'ERRO';
      else if (up.includes('AVISO') || up.includes('WARNING')) niv = 'AVISO';
      else if (up.includes('SUCESSO') || up.includes('EXITCODE: 0')) niv = 'SUCESSO';
      else if (up.startsWith('AÇÃO DO USUÁRIO') || up.includes('CLIQUE EM')) niv = 'AUDITORIA';

      cur = {
        id: idx++,
        timestamp: timeStr,
        timeFormatted: timeStr,
        timeShort: timeStr.split(' ')[1] || timeStr,
        pid: pid,
        sessionId: sess,
        metodo: met,
        nivel: niv,
        mensagem: msg,
        detalhes: null
      };
    } else if (cur) {
      cur.detalhes = cur.detalhes ? cur.detalhes + '\n' + l : l;
    }
  });
  if (cur) parsedEntries.push(cur);

  allLogs = parsedEntries;
  sortLogs();
  initModulesDropdown();
  applyFilters();
  showToast(`Arquivo '${fileName}' carregado: ${parsedEntries.length} eventos (mais recentes primeiro).`);
}

function showToast(msg) {
  const toast = document.getElementById('toast');
  toast.textContent = msg;
  toast.style.display = 'block';
  setTimeout(() => { toast.style.display = 'none'; }, 3000);
}

function escapeHtml(str) {
  return (str || '').replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/""/g, '&quot;');
}

function debounce(func, wait) {
  let timeout;
  return function(...args) {
    clearTimeout(timeout);
    timeout = setTimeout(() => func.apply(this, args), wait);
  };
}
";
        }
    }
}
