/*
 * Gives the states of a Transacao, which always starts at Pendente, the first member and so value
 * zero.
 */
namespace PdvCliSitef.Domain.Enums;

public enum StatusTransacao
{
    /// <summary>Aguardando resposta do SiTef.</summary>
    Pendente,
    /// <summary>Transação aprovada.</summary>
    Aprovada,
    /// <summary>Transação negada.</summary>
    Negada,
    /// <summary>Erro na transação.</summary>
    Erro,
    /// <summary>Transação cancelada.</summary>
    Cancelada,
    /// <summary>Falha na venda (configuração, comunicação ou resposta sem NSU).</summary>
    Falhou,
    /// <summary>Exceção inesperada ao processar o comando.</summary>
    ErroProcessamento
}
