/*
 * Input for a card cancellation: amount in centavos, payment type and an optional SiTef NSU.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Models;

public sealed class SolicitacaoCancelamento
{
    public long ValorCentavos { get; init; }
    public TipoPagamento TipoPagamento { get; init; }
    public string? NsuSitef { get; init; }
}
