/*
 * Contract implemented by VendaService: run a sale, confirm or reject it after printing and read
 * the session's approved sales.
 */
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.Application.Interfaces;

public interface IVendaService
{
    Task<ResultadoVenda> RealizarVendaAsync(SolicitacaoVenda solicitacao, CancellationToken ct = default);
    /// <summary>
    /// Applies to the latest sale from RealizarVendaAsync; in VendaService, imprimiu chooses
    /// between CNF and NCN.
    /// </summary>
    Task ConfirmarImpressaoAsync(bool imprimiu, CancellationToken ct = default);

    /// <summary>Última transação confirmada da sessão, ou null se não houver.</summary>
    RegistroTransacao? ObterUltimaTransacao();

    /// <summary>Todas as transações confirmadas da sessão (em ordem cronológica).</summary>
    IReadOnlyList<RegistroTransacao> ObterHistorico();
}
