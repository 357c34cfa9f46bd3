using System;
using System.Text.RegularExpressions;

namespace BriveVo.Classes.Logging
{
    /// <summary>
    /// Utilitário para mascarar dados sensíveis (senhas, tokens, secrets, connection strings) nos logs.
    /// </summary>
    public static class LogSanitizer
    {
        // Expressões regulares compiladas para alta performance
        /// <summary>
        /// The key may be a quoted JSON key, and a "Bearer" scheme before the value is taken with
        /// it, so the token after it is masked too.
        /// </summary>
        private static readonly Regex PasswordRegex = new Regex(@"(?i)(password|senha|pwd|secret|token|apikey|api_key|access_key|accesskey|authorization)['""]?\s*[:=]\s*(['""]?)(?:bearer\s+)?(?<val>[^\s'"";,]+)\2", RegexOptions.Compiled);
        /// <summary>
        /// Tokens shorter than 15 characters after "Bearer" are left as they are.
        /// </summary>
        private static readonly Regex BearerRegex = new Regex(@"(?i)bearer\s+([A-Za-z0-9_\-\.]{15,})", RegexOptions.Compiled);
        /// <summary>
        /// Runs after PasswordRegex; its value stops only at ';', so it also masks spaces and
        /// quotes that the first pattern leaves out.
        /// </summary>
        private static readonly Regex ConnectionStringPwdRegex = new Regex(@"(?i)(password|pwd)\s*=\s*(?<val>[^;]+)", RegexOptions.Compiled);
        /// <summary>
        /// The prefix is kept and only the part after it is masked, which needs at least 8 token
        /// characters.
        /// </summary>
        private static readonly Regex ZaltaToTokenRegex = new Regex(@"\b(vsf_sec_|vsf_tok_)[A-Za-z0-9_\-]{8,}", RegexOptions.Compiled);

        /// <summary>
        /// Higieniza a string de log, substituindo credenciais sensíveis por placeholders seguros.
        /// </summary>
        public static string Sanitize(string text)
        {
            // Null input returns an empty string rather than null.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            string sanitized = text;

            // Mascara senhas e segredos explícitos em pares Chave=Valor ou JSON
            sanitized = PasswordRegex.Replace(sanitized, m => 
            {
                // The original separator and any quotes are replaced by "=", so a JSON pair like
                // "password":"x" ends with the closing quote missing around the key.
                string key = m.Groups[1].Value;
                return $"{key}=***[MASCARADO]***";
            });

            // Mascara tokens 'Bearer' em headers HTTP
            sanitized = BearerRegex.Replace(sanitized, "Bearer ***[TOKEN MASCARADO]***");

            // Mascara senhas dentro de strings de conexão SQL Server (Pwd=xyz)
            sanitized = ConnectionStringPwdRegex.Replace(sanitized, "$1=***[MASCARADO]***");

            // Mascara tokens de API do ZaltaTo (vsf_sec_ / vsf_tok_)
            sanitized = ZaltaToTokenRegex.Replace(sanitized, m => 
            {
                string prefix = m.Groups[1].Value;
                return $"{prefix}***[MASCARADO]***";
            });

            return sanitized;
        }
    }
}
