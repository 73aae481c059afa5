/*
 * Names the operation kind a Transacao carries, fixed when it is constructed, as short uppercase
 * codes.
 */
namespace PdvCliSitef.Domain.Enums;

public enum TipoTransacao
{
    /// <summary>Venda.</summary>
    CRT,
    /// <summary>Operações administrativas.</summary>
    ADM,
    /// <summary>Cancelamento.</summary>
    CNC,
    /// <summary>Confirmação de transação pendente.</summary>
    CNF,
    /// <summary>Não confirmação de transação.</summary>
    NCN
}
