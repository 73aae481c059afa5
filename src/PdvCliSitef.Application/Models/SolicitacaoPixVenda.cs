/*
 * Input for a Pix sale, holding only the amount in centavos.
 */
namespace PdvCliSitef.Application.Models;

/// <summary>
/// Parametros para uma venda Pix.
/// </summary>
public sealed class SolicitacaoPixVenda
{
    public long ValorCentavos { get; init; }
}
