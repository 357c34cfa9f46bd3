using System;
using System.IO;
using System.Net;
using System.Text.Json;
using BriveVo.Classes.Platform;

namespace BriveVo.Classes
{
    /// <summary>
    /// Configuração de rede própria do agente (proxy), lida de network.json no diretório de
    /// configuração, por exemplo { "ProxyAddress": "http://proxy.local:3128" }.
    /// </summary>
    public class NetworkSettings
    {
        public static NetworkSettings Instance { get; } = new NetworkSettings();

        /// <summary>
        /// Retorna o proxy configurado, ou null quando nenhum está definido (mantém o tratamento
        /// padrão de proxy do .NET).
        /// </summary>
        public IWebProxy? GetWebProxy()
        {
            try
            {
                string configFilePath = Path.Combine(PlatformProvider.Current.GetConfigDirectory(), "network.json");
                if (File.Exists(configFilePath))
                {
                    using var config = JsonDocument.Parse(File.ReadAllText(configFilePath));
                    if (config.RootElement.TryGetProperty("ProxyAddress", out var proxyProp))
                    {
                        string? address = proxyProp.GetString();
                        if (!string.IsNullOrWhiteSpace(address))
                        {
                            return new WebProxy(address);
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                HelperClass.Log("Configuração de Rede", erro.Message);
            }
            return null;
        }
    }
}
