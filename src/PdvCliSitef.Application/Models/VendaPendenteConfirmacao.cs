/*
 * Record of a sale awaiting confirmation. VendaService first stores it with empty NSU and
 * finalization code, then stores it again under the same Id with the terminal's data once the sale
 * is approved.
 */
namespace PdvCliSitef.Application.Models;

public sealed class VendaPendenteConfirmacao
{
    public required string Id { get; init; }
    public long ValorCentavos { get; init; }
    public required string Identificacao { get; init; }
    public required string CupomFiscal { get; init; }
    public string? DataFiscal { get; init; }
    public string? HoraFiscal { get; init; }
    public string? NomeProduto { get; init; }
    public required string NSUSitef { get; init; }
    public string? NSUHost { get; init; }
    public required string CodigoFinalizacao { get; init; }
    public string MensagemOperador { get; init; } = string.Empty;
    public List<string> LinhasCupom { get; init; } = new();
    public DateTime CriadaEm { get; init; } = DateTime.Now;
}
