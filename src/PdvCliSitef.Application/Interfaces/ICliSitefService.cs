/*
 * Contract for the terminal client: send one request and get its response, plus a
 * pending-transaction check.
 */
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.Application.Interfaces;

public interface ICliSitefService
{
    Task<RespostaSitef> EnviarTransacaoAsync(SolicitacaoSitef solicitacao, CancellationToken ct = default);
    Task<bool> VerificarPendenciaAsync();
}
