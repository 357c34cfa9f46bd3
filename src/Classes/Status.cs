using System;
using System.Collections.Generic;

namespace BriveVo.Classes
{
    /// <summary>
    /// Description: paraCima: Indica de que o ícone e o dropdown da UI são de certos status ou estados do app
    /// </summary>
    class StatusTypes
    {
        /// <summary>
        /// Celular de Mapeando
        /// </summary>
        public static Tuple<string, string> Mapeando { get; } = new("Carregando", "Mapeando");//Mostra essa UI quando tá mapeando arquivos
        /// <summary>
        /// Celular de Iniciando
        /// </summary>
        public static Tuple<string, string> Iniciando { get; } = new("Carregando", "Iniciando");
        /// <summary>
        /// Celular de Enviando
        /// </summary>
        public static Tuple<string, string> Enviando { get; } = new("Enviando", "Enviando para API");
        /// <summary>
        /// Celular de Rodando
        /// </summary>
        public static Tuple<string, string> Rodando { get; } = new("Online", "Agente rodando");
        /// <summary>
        /// Celular de ContençãoFalha
        /// </summary>
        public static Tuple<string, string> ContencaoFalha { get; } = new("Online", "Contencao de rotina");
        /// <summary>
        /// Celular de BuscandoBackup
        /// </summary>
        public static Tuple<string, string> BuscandoBackup { get; } = new("Online", "Buscando novos backups");
        /// <summary>
        /// Celular de Backup
        /// </summary>
        public static Tuple<string, string> Backup { get; } = new("Online", "Fazendo backup");//Mostra essa UI quando tá fazendo download de arquivos
        /// <summary>
        /// Celular de Restore
        /// </summary>
        public static Tuple<string, string> Restore { get; } = new("Online", "Restaurando arquivos");
        /// <summary>
        /// Celular de Aviso
        /// </summary>
        public static Tuple<string, string> Aviso { get; } = new("Aviso", "Erro em um dos backups");
        /// <summary>
        /// Celular de BuscandoUpdate
        /// </summary>
        public static Tuple<string, string> BuscandoUpdate { get; } = new("Carregando", "Buscando Atualizações");
        /// <summary>
        /// Celular de Update
        /// </summary>
        public static Tuple<string, string> Update { get; } = new("Carregando", "Fazendo Atualizações");
        /// <summary>
        /// Celular de ErroUpdate
        /// </summary>
        public static Tuple<string, string> ErroUpdate { get; } = new("Erro", "Erro fazendo update");
        /// <summary>
        /// Celular de Erro
        /// </summary>
        public static Tuple<string, string> Erro { get; } = new("Erro", "Erro geral no backup");
        /// <summary>
        /// Celular de ErroMapeamento
        /// </summary>
        public static Tuple<string, string> ErroMapeamento { get; } = new("Erro", "Erro no mapeamento");
        /// <summary>
        /// Celular de ErroCrítico
        /// </summary>
        public static Tuple<string, string> ErroCritico { get; } = new("Erro", "Erro Crítico");
        /// <summary>
        /// Celular de Parando
        /// </summary>
        public static Tuple<string, string> Parando { get; } = new("Aviso", "Serviço Parando");
        /// <summary>
        /// Celular de Parado
        /// </summary>
        public static Tuple<string, string> Parado { get; } = new("Aviso", "Serviço Parado");

        /// <summary>
        /// Celular de AcceptableStatesToAct
        /// </summary>
        public static readonly IEnumerable<Tuple<string, string>> AcceptableStatesToAct =
            [
            Aviso,
            Erro,
            Rodando,
            ErroMapeamento,
            Mapeando,
            Enviando
            ];
    }

    /// <summary>
    /// Os status usados no status do job ex.: Se um job já foi concluído ele ganha o status de Concluído 
    /// </summary>
    class StatusEnum
    {
        /// <summary>
        /// Celular de Inativo
        /// </summary>
        public static int Inativo { get; } = 0;
        /// <summary>
        /// Celular de Ativo
        /// </summary>
        public static int Ativo { get; } = 1;
        /// <summary>
        /// Celular de Excluido
        /// </summary>
        public static int Excluido { get; } = 2;
        /// <summary>
        /// Celular de Impedimento
        /// </summary>
        public static int Impedimento { get; } = 3;
        /// <summary>
        /// Celular de Erro
        /// </summary>
        public static int Erro { get; } = 4;
        /// <summary>
        /// Celular de Incompleto
        /// </summary>
        public static int Incompleto { get; } = 5;
        /// <summary>
        /// Celular de Executando
        /// </summary>
        public static int Executando { get; } = 6;
    }
}
