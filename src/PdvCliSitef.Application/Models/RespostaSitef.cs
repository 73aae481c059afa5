/*
 * Holds one terminal response: the raw field map, values pulled out of it for direct use, the
 * operator message and the receipt lines.
 */
using System.Collections.Generic;

namespace PdvCliSitef.Application.Models;

public sealed class RespostaSitef
{
    public bool Sucesso { get; init; }
    public required Dictionary<string, string> Campos { get; init; }
    public string MensagemOperador { get; init; } = string.Empty;

    // Campos extraídos para facilitar o uso
    public int StatusTransacao { get; init; }
    public string? NSUSitef { get; init; }
    public string? NSUHost { get; init; }
    public string? NomeProduto { get; init; }
    public string? CodigoFinalizacao { get; init; }
    public string? Identificacao { get; init; }
    public string? CodigoQrCode { get; init; }
    
    // Mantém as linhas originais do cupom retornadas pelo CliSiTef.
    public List<string> LinhasCupom { get; init; } = new();
}
