using System;
using System.IO;
using System.Text.Json;

namespace BriveVo.Classes
{
    /// <summary>
    /// Gerencia a alternância dinâmica entre os ambientes de Produção e Homologação do agente.
    /// Persiste a escolha no arquivo environment.json dentro de %ProgramData%.
    /// </summary>
    public static class EnvironmentConfig
    {
        /// <summary>
        /// A fixed machine-wide folder, so every process and user reads the same file.
        /// </summary>
        private static readonly string ConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanbevan", "ZaltaTo");
        private static readonly string ConfigFilePath = Path.Combine(ConfigDirectory, "environment.json");

        /// <summary>
        /// Produção is the value until a file says otherwise.
        /// </summary>
        public static AppEnvironment CurrentEnvironment { get; private set; } = AppEnvironment.Producao;

        /// <summary>
        /// Endereço da API gravado em environment.json (ApiUrl); quando definido, prevalece sobre o do ambiente.
        /// </summary>
        private static string? ApiUrl;
        
        /// <summary>
        /// Retorna o endereço base da API em execução dependendo do ambiente selecionado.
        /// </summary>
        public static string BaseUrl
        {
            // A non-blank ApiUrl from the file overrides the environment's address.
            get
            {
                if (!string.IsNullOrWhiteSpace(ApiUrl)) return ApiUrl;
                return CurrentEnvironment switch
                {
                    AppEnvironment.Homologacao => "https://homolog.api.backup-agent.example/",
                    _ => "https://api.backup-agent.example/"
                };
            }
        }

        /// <summary>
        /// Retorna o link da interface web interativa para abrir no navegador padrão.
        /// </summary>
        public static string WebPortalUrl
        {
            get
            {
                return CurrentEnvironment switch
                {
                    AppEnvironment.Homologacao => "https://homolog.portal.backup-agent.example/",
                    _ => "https://portal.backup-agent.example/"
                };
            }
        }

        /// <summary>
        /// Retorna o nome amigável do ambiente atual.
        /// </summary>
        public static string EnvironmentDisplayName
        {
            get
            {
                return CurrentEnvironment switch
                {
                    AppEnvironment.Homologacao => "Homologação (homolog.api.backup-agent.example)",
                    _ => "Produção (api.backup-agent.example)"
                };
            }
        }

        /// <summary>
        /// Construtor estático. Carrega as preferências salvas na máquina.
        /// </summary>
        static EnvironmentConfig()
        {
            // Runs once, on first use of the class; later edits to the file are seen only after an
            // explicit Load.
            Load();
        }

        /// <summary>
        /// Lê o arquivo de configurações JSON local e ajusta o ambiente operacional.
        /// </summary>
        public static void Load()
        {
            // On any read or parse error the environment falls back to Producao, while ApiUrl
            // keeps whatever it held before. A missing file changes nothing.
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    string jsonContent = File.ReadAllText(ConfigFilePath);
                    using var config = JsonDocument.Parse(jsonContent);
                    if (config.RootElement.TryGetProperty("Environment", out var envProp))
                    {
                        string? savedEnv = envProp.GetString();
                        // An unknown or missing Environment value leaves the current environment
                        // unchanged. ApiUrl is taken as stored, null included.
                        if (Enum.TryParse(savedEnv, true, out AppEnvironment parsedEnv))
                        {
                            CurrentEnvironment = parsedEnv;
                        }
                    }
                    if (config.RootElement.TryGetProperty("ApiUrl", out var apiUrlProp))
                    {
                        ApiUrl = apiUrlProp.GetString();
                    }
                }
            }
            catch
            {
                // Caso o arquivo esteja corrompido ou indisponível, mantém Produção como padrão seguro.
                CurrentEnvironment = AppEnvironment.Producao;
            }
        }

        /// <summary>
        /// Salva a nova seleção de ambiente no arquivo local do diretório ProgramData para os serviços Headless.
        /// </summary>
        /// <param name="newEnvironment">O novo ambiente operacional desejado.</param>
        public static void Save(AppEnvironment newEnvironment)
        {
            try
            {
                if (!Directory.Exists(ConfigDirectory))
                {
                    Directory.CreateDirectory(ConfigDirectory);
                }

                // The in-memory environment switches before the write, so it stays switched even
                // if saving fails. ApiUrl is cleared first so BaseUrl gives the environment's
                // default, and that URL is written as ApiUrl; the next Load reads it back as an
                // override.
                CurrentEnvironment = newEnvironment;
                ApiUrl = null;
                var configObject = new
                {
                    Environment = newEnvironment.ToString(),
                    ApiUrl = BaseUrl,
                    UpdatedAt = DateTime.UtcNow
                };

                string jsonContent = System.Text.Json.JsonSerializer.Serialize(configObject, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigFilePath, jsonContent);
            }
            catch (Exception erro)
            {
                HelperClass.Log("Salvar Ambiente", erro.Message, "Contate o suporte", "Erro Configuração", true, true);
            }
        }
    }
}
