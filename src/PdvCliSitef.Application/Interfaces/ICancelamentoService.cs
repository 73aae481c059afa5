/*
 * Contract for card cancellation, with a separate call that confirms or rejects it after the
 * receipt prints.
 */
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.Application.Interfaces;

public interface ICancelamentoService
{
    Task<ResultadoCancelamento> CancelarAsync(SolicitacaoCancelamento solicitacao, CancellationToken ct = default);
    Task ConfirmarImpressaoAsync(bool imprimiu, CancellationToken ct = default);
}
