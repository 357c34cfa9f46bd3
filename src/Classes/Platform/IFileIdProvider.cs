namespace BriveVo.Classes.Platform;

/// <summary>
/// Interface para obter o Identificador Único de um Arquivo (File ID).
/// Essencial para acompanhar movimentos, renomeações e deleções de arquivos entre scans.
/// </summary>
public interface IFileIdProvider
{
    /// <summary>
    /// Retorna o identificador único do arquivo (ex: MFT ID no NTFS Windows, Inode no Linux).
    /// </summary>
    /// <param name="filePath">Caminho absoluto do arquivo.</param>
    /// <returns>Identificador em formato string, ou null caso o arquivo seja inacessível.</returns>
    string? GetFileId(string filePath);
}
