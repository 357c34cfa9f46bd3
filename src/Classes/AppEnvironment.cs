namespace BriveVo.Classes;

/// <summary>
/// Ambientes de destino suportados pelo agente (Produção ou Homologação).
/// </summary>
public enum AppEnvironment
{
    /// <summary>
    /// Producao is the first member, so default(AppEnvironment) yields it.
    /// </summary>
    Producao,
    Homologacao
}
