/*
 * Data identifying a Pix to cancel: document, amount in centavos and transaction date, all given
 * as the caller supplies them.
 */
namespace PdvCliSitef.Application.Models;

/// <summary>
/// Dados para cancelar um Pix.
/// </summary>
public sealed class SolicitacaoPixCancelamento
{
    public string Documento { get; init; } = string.Empty;
    public long ValorCentavos { get; init; }
    public string DataTransacao { get; init; } = string.Empty;
}
