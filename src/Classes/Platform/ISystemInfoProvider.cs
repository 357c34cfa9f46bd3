namespace BriveVo.Classes.Platform;

/// <summary>
/// Interface para provedores de informações do sistema operacional.
/// Abstrai comportamentos distintos entre Windows e Linux.
/// </summary>
public interface ISystemInfoProvider
{
    /// <summary>
    /// Retorna o identificador único de hardware da máquina (ex: MachineGuid ou /etc/machine-id).
    /// </summary>
    string GetMachineUuid();

    /// <summary>
    /// Retorna o caminho raiz padrão para backup/persistência da aplicação no sistema.
    /// </summary>
    string GetDefaultRootPath();

    /// <summary>
    /// Retorna o diretório de logs da aplicação.
    /// </summary>
    string GetLogsDirectory();

    /// <summary>
    /// Retorna o diretório de configurações da aplicação.
    /// </summary>
    string GetConfigDirectory();

    /// <summary>
    /// Enumera os dispositivos de armazenamento presentes na máquina.
    /// </summary>
    IEnumerable<DriveModel> GetDrives();

    /// <summary>
    /// Encerra instâncias adicionais da aplicação, garantindo exclusividade (Single Instance).
    /// </summary>
    void TerminateSameProcesses();

    /// <summary>
    /// Fecha todos os processos do ZaltaTo rodando no sistema.
    /// Se targetExecutablePath for definido, apenas executáveis idênticos a este caminho são fechados.
    /// </summary>
    void TerminateAllZaltaToProcesses(string? targetExecutablePath = null);

    /// <summary>
    /// Registra e instala o serviço do sistema operacional apontando para o executável informado.
    /// </summary>
    void InstallService(string exePath);

    /// <summary>
    /// Desinstala e desregistra o serviço do sistema operacional do ZaltaTo.
    /// </summary>
    void UninstallService();

    /// <summary>
    /// Retorna verdadeiro se o serviço de monitoramento ZaltaTo estiver em execução em segundo plano.
    /// </summary>
    bool IsServiceRunning();

    /// <summary>
    /// Inicia o serviço do sistema operacional do ZaltaTo.
    /// </summary>
    void StartService();

    /// <summary>
    /// Para o serviço do sistema operacional do ZaltaTo.
    /// </summary>
    void StopService();
}
