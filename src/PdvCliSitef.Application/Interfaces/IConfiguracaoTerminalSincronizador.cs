/*
 * A single step that makes the terminal configuration valid; VendaService awaits it before each
 * sale.
 */
namespace PdvCliSitef.Application.Interfaces;

public interface IConfiguracaoTerminalSincronizador
{
    Task GarantirConfiguracaoValidaAsync(CancellationToken ct = default);
}
