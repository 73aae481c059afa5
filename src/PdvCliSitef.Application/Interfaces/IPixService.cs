/*
 * Contract for Pix: payment and cancellation each have a following print-confirmation call, plus
 * read access to the session's transaction history.
 */
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.Application.Interfaces;

public interface IPixService
{
    Task<ResultadoPix> PagarAsync(SolicitacaoPixVenda solicitacao, CancellationToken ct = default);
    Task ConfirmarImpressaoPagamentoAsync(bool imprimiu, CancellationToken ct = default);

    Task<ResultadoPix> CancelarAsync(SolicitacaoPixCancelamento solicitacao, CancellationToken ct = default);
    Task ConfirmarImpressaoCancelamentoAsync(bool imprimiu, CancellationToken ct = default);

    IReadOnlyList<RegistroTransacao> ObterHistorico();
}
