/*
 * Contract for reprinting the last receipt or one chosen by SiTef NSU, followed by a call that
 * confirms or rejects the reprint.
 */
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.Application.Interfaces;

public interface IReimpressaoService
{
    Task<ResultadoReimpressao> ReimprimirUltimoAsync(CancellationToken ct = default);
    Task<ResultadoReimpressao> ReimprimirEspecificaAsync(string nsuSitef, CancellationToken ct = default);
    Task ConfirmarImpressaoAsync(bool imprimiu, CancellationToken ct = default);
}
