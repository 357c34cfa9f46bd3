namespace BriveVo.Classes.Logging;

/// <summary>
/// Nível de severidade/importância de um log gerado pelo sistema.
/// Permite rastrear e filtrar eventos durante monitoramento de backup e acesso.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Debug comportamental (detalhes internos da engine e integração de componentes).
    /// </summary>
    Debug,

    /// <summary>
    /// Mensagens informativas gerais (inicialização de scans, resumos semanais, etc).
    /// </summary>
    Info,

    /// <summary>
    /// Operação concluída com sucesso total (backup enviado, identificadores registrados, etc).
    /// </summary>
    Success,

    /// <summary>
    /// Registros de auditoria do sistema (modificações admin, eliminação localizada, etc).
    /// </summary>
    Audit,

    /// <summary>
    /// Alerta de comportamento incomum, inconsistências recuperáveis ou lentidão intermitente de rede.
    /// </summary>
    Warning,

    /// <summary>
    /// Erro de operação, perda de arquivo temporário, falha de permissão, ou furo de upload.
    /// </summary>
    Error,

    /// <summary>
    /// Falha crítica estrutural, corrupção do banco de dados local, ou erro que bloqueia o serviço inteiro.
    /// </summary>
    Critical
}
