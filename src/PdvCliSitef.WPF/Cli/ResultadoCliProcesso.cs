/*
 * Holds the outcome that the executable reports back when another process runs it from the command
 * line, with each property mapped to a fixed camelCase JSON key through JsonPropertyName. Callers
 * fill it in and serialize it, and it holds no logic of its own.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PdvCliSitef.WPF.Cli;

/// <summary>
/// Resultado estruturado retornado pelo executável quando invocado em modo CLI por processo externo.
/// </summary>
public sealed class ResultadoCliProcesso
{
    /// <summary>
    /// Status and exit code start as "erro" and 3, so a result returned before anything sets them
    /// still reports failure.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "erro";

    [JsonPropertyName("codigoSaida")]
    public int CodigoSaida { get; set; } = 3;

    [JsonPropertyName("mensagemOperador")]
    public string MensagemOperador { get; set; } = string.Empty;

    [JsonPropertyName("valorCentavos")]
    public long ValorCentavos { get; set; }

    [JsonPropertyName("nsuSitef")]
    public string? NsuSitef { get; set; }

    [JsonPropertyName("nsuHost")]
    public string? NsuHost { get; set; }

    [JsonPropertyName("codigoQrCode")]
    public string? CodigoQrCode { get; set; }

    [JsonPropertyName("pendenciaId")]
    public string? PendenciaId { get; set; }

    [JsonPropertyName("caminhoPdfComprovante")]
    public string? CaminhoPdfComprovante { get; set; }

    /// <summary>
    /// Linhas textuais do comprovante. Lista vazia (nunca null) por padrão.
    /// </summary>
    [JsonPropertyName("linhasCupom")]
    public List<string> LinhasCupom { get; set; } = new();

    /// <summary>
    /// The three flags are nullable so a result can leave them unset, which is distinct from false.
    /// </summary>
    [JsonPropertyName("ativo")]
    public bool? Ativo { get; set; }

    [JsonPropertyName("tokenAtivo")]
    public bool? TokenAtivo { get; set; }

    [JsonPropertyName("pdvSitefAberto")]
    public bool? PdvSitefAberto { get; set; }

    [JsonPropertyName("erro")]
    public string? Erro { get; set; }
}
