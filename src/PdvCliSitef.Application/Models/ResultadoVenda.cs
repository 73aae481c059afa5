/*
 * Sale result built by VendaService: status, operator message, receipt lines, terminal and local
 * identifiers, saved PDF path and an error text set only on failure.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Models;

public sealed class ResultadoVenda
{
    public StatusTransacao Status { get; init; }
    public string MensagemOperador { get; init; } = string.Empty;
    public List<string> LinhasCupomEstabelecimento { get; init; } = new();
    public List<string> LinhasCupomCliente { get; init; } = new();
    public string? NSUSitef { get; init; }
    public string? NSUHost { get; init; }
    public string? Identificacao { get; init; }
    public string? CupomFiscal { get; init; }
    public string? NomeProduto { get; init; }
    public string? CaminhoPdfComprovante { get; init; }
    public string? Erro { get; init; }

    public string? CodigoFinalizacao { get; init; }
}
