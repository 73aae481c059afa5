/*
 * Lists the payment methods, one of which a Transacao takes at construction.
 */
namespace PdvCliSitef.Domain.Enums;

/// <summary>Modalidade de pagamento.</summary>
public enum TipoPagamento
{
    DebitoVista,
    CreditoVista,
    CreditoParceladoEstabelecimento,
    CreditoParceladoAdministradora,
    Cartao,
    Pix,
    Cheque
}
