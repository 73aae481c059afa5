/*
 * Result of a Pix payment or cancellation: status, message, receipt lines, NSUs and error text,
 * plus the QR code text when the terminal returns one.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Models;

public sealed class ResultadoPix
{
    public StatusTransacao Status { get; init; }
    public string MensagemOperador { get; init; } = string.Empty;
    public List<string> LinhasCupom { get; init; } = new();
    public string? NSUSitef { get; init; }
    public string? NSUHost { get; init; }
    public string? Erro { get; init; }

    /// <summary>Código do QR Code Pix, quando devolvido pelo TEF.</summary>
    public string? CodigoQrCode { get; init; }
}
