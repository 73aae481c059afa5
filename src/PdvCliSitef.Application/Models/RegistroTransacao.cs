using System.Globalization;

namespace PdvCliSitef.Application.Models;

/// <summary>
/// Representa uma transação confirmada e impressa com sucesso.
/// Usado para montar o histórico no combobox de cupons e suportar cancelamento.
/// </summary>
public sealed class RegistroTransacao
{
    /// <summary>
    /// NumeroCupom/ID interno enviado ao CliSiTef (campo 001-000).
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Data e hora em que a transação foi aprovada.</summary>
    public required DateTime DataHora { get; init; }

    /// <summary>Valor da transação em centavos.</summary>
    public required long ValorCentavos { get; init; }

    /// <summary>
    /// NSU retornado pelo SiTef.
    /// </summary>
    public required string NSUSitef { get; init; }

    /// <summary>NSU do host. Opcional.</summary>
    public string? NSUHost { get; init; }

    /// <summary>
    /// Nome do produto/forma de pagamento autorizada.
    /// </summary>
    public string? NomeProduto { get; init; }

    /// <summary>Linhas do cupom — idêntico para estabelecimento e cliente.</summary>
    public required IReadOnlyList<string> LinhasCupom { get; init; }

    // ------------------------------------------------------------------ 
    // Propriedades de conveniência para exibição no UI
    // ------------------------------------------------------------------ 

    /// <summary>Valor formatado em Real: "R$ 123,45"</summary>
    public string ValorFormatado =>
        (ValorCentavos / 100m).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Descrição amigável para exibição no combobox:
    /// "14/05/25 09:38  •  Cartão de Crédito  •  R$ 125,00  •  NSU 659295"
    /// </summary>
    public string Descricao =>
        $"{DataHora:dd/MM/yy HH:mm}  •  {NomeProduto ?? "—"}  •  {ValorFormatado}  •  NSU {NSUSitef}";
}
