/*
 * Result of a receipt reprint: status, operator message, receipt lines, both NSUs and an optional
 * error text.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Models;

public sealed class ResultadoReimpressao
{
    public StatusTransacao Status { get; init; }
    public string MensagemOperador { get; init; } = string.Empty;
    public List<string> LinhasCupom { get; init; } = new();
    public string? NSUSitef { get; init; }
    public string? NSUHost { get; init; }
    public string? Erro { get; init; }
}
