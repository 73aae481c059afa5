/*
 * Card sale input. VendaService clamps NumeroParcelas to 1..18, and the flag keeps the pending
 * record when a send fails.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Models;

public sealed class SolicitacaoVenda
{
    public long ValorCentavos { get; init; }
    public TipoPagamento TipoPagamento { get; init; }
    public int NumeroParcelas { get; init; } = 1;
    public bool ManterPendenciaSeInterrompida { get; init; }
}
