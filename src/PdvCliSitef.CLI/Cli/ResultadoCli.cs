/*
 * Shapes every CLI outcome into the single object written as JSON on standard output. Each factory
 * takes the result of one kind of operation (sale, instant payment, cancellation, reprint,
 * activation, terminal status) and fills only the fields that operation has, leaving the rest null
 * or at defaults. The four transaction overloads share MapStatus, so the status word and the exit
 * code come from one table and cannot disagree. They also pass identifiers through NullIfEmpty, so
 * an empty value reaches the JSON as null rather than as empty text.
 */
using System.Text.Json.Serialization;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Infrastructure.Configuration;

namespace PdvCliSitef.CLI.Cli;

/// <summary>Resultado serializado em JSON na saída padrão da CLI.</summary>
public sealed class ResultadoCli
{
    /// <summary>"aprovada", "negada", "cancelada", "erro".</summary>
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>Código de saída do processo.</summary>
    [JsonPropertyName("codigoSaida")]
    public int CodigoSaida { get; init; }

    /// <summary>Valor informado na operação, em centavos.</summary>
    [JsonPropertyName("valorCentavos")]
    public long ValorCentavos { get; init; }

    /// <summary>Mensagem pronta para mostrar ao operador.</summary>
    [JsonPropertyName("mensagemOperador")]
    public string MensagemOperador { get; init; } = string.Empty;

    [JsonPropertyName("nsuSitef")]
    public string? NsuSitef { get; init; }

    [JsonPropertyName("nsuHost")]
    public string? NsuHost { get; init; }

    [JsonPropertyName("codigoQrCode")]
    public string? CodigoQrCode { get; init; }

    /// <summary>
    /// Identificador da pendência registrada para esta venda; informado
    /// apenas em resultados de venda.
    /// </summary>
    [JsonPropertyName("pendenciaId")]
    public string? PendenciaId { get; init; }

    /// <summary>
    /// Caminho do PDF do comprovante de venda. Presente apenas quando o
    /// PDF foi gerado e apenas em resultados de venda.
    /// </summary>
    [JsonPropertyName("caminhoPdfComprovante")]
    public string? CaminhoPdfComprovante { get; init; }

    /// <summary>
    /// Set only by DeHealth; every other factory leaves these three flags null.
    /// </summary>
    [JsonPropertyName("ativo")]
    public bool? Ativo { get; init; }

    [JsonPropertyName("tokenAtivo")]
    public bool? TokenAtivo { get; init; }

    [JsonPropertyName("pdvSitefAberto")]
    public bool? PdvSitefAberto { get; init; }

    /// <summary>
    /// Taken as given from the source result, without NullIfEmpty, so an empty error text stays
    /// empty rather than null.
    /// </summary>
    [JsonPropertyName("erro")]
    public string? Erro { get; init; }

    /// <summary>Linhas do comprovante.</summary>
    [JsonPropertyName("linhasCupom")]
    public List<string> LinhasCupom { get; init; } = new();

    /// <summary>
    /// Sale result: the amount comes from the caller, not from the result, and the receipt lines
    /// are the establishment copy. Only this overload sets PendenciaId and the PDF path.
    /// </summary>
    public static ResultadoCli De(ResultadoVenda resultado, long valorCentavos, string? pendenciaId = null)
    {
        var (status, codigo) = MapStatus(resultado.Status);
        return new ResultadoCli
        {
            Status = status,
            CodigoSaida = codigo,
            ValorCentavos = valorCentavos,
            MensagemOperador = resultado.MensagemOperador,
            NsuSitef = NullIfEmpty(resultado.NSUSitef),
            NsuHost = NullIfEmpty(resultado.NSUHost),
            LinhasCupom = resultado.LinhasCupomEstabelecimento,
            PendenciaId = NullIfEmpty(pendenciaId),
            CaminhoPdfComprovante = NullIfEmpty(resultado.CaminhoPdfComprovante),
            Erro = resultado.Erro
        };
    }

    /// <summary>
    /// Instant payment result; the only overload that sets CodigoQrCode.
    /// </summary>
    public static ResultadoCli De(ResultadoPix resultado, long valorCentavos)
    {
        var (status, codigo) = MapStatus(resultado.Status);
        return new ResultadoCli
        {
            Status = status,
            CodigoSaida = codigo,
            ValorCentavos = valorCentavos,
            MensagemOperador = resultado.MensagemOperador,
            NsuSitef = NullIfEmpty(resultado.NSUSitef),
            NsuHost = NullIfEmpty(resultado.NSUHost),
            LinhasCupom = resultado.LinhasCupom,
            CodigoQrCode = NullIfEmpty(resultado.CodigoQrCode),
            Erro = resultado.Erro
        };
    }

    /// <summary>
    /// Cancellation result; it carries no pendency, PDF or QR code.
    /// </summary>
    public static ResultadoCli De(ResultadoCancelamento resultado, long valorCentavos)
    {
        var (status, codigo) = MapStatus(resultado.Status);
        return new ResultadoCli
        {
            Status = status,
            CodigoSaida = codigo,
            ValorCentavos = valorCentavos,
            MensagemOperador = resultado.MensagemOperador,
            NsuSitef = NullIfEmpty(resultado.NSUSitef),
            NsuHost = NullIfEmpty(resultado.NSUHost),
            LinhasCupom = resultado.LinhasCupom,
            Erro = resultado.Erro
        };
    }

    /// <summary>
    /// A reprint has no amount, so ValorCentavos is fixed at 0.
    /// </summary>
    public static ResultadoCli De(ResultadoReimpressao resultado)
    {
        var (status, codigo) = MapStatus(resultado.Status);
        return new ResultadoCli
        {
            Status = status,
            CodigoSaida = codigo,
            ValorCentavos = 0L,
            MensagemOperador = resultado.MensagemOperador,
            NsuSitef = NullIfEmpty(resultado.NSUSitef),
            NsuHost = NullIfEmpty(resultado.NSUHost),
            LinhasCupom = resultado.LinhasCupom,
            Erro = resultado.Erro
        };
    }

    /// <summary>
    /// Activation has only success or failure: true gives "aprovada" with exit 0, and false gives
    /// "erro" with exit 3. "negada" and "cancelada" never occur here.
    /// </summary>
    public static ResultadoCli DeAtivacao(bool sucesso, string mensagem, string? erro)
    {
        return new ResultadoCli
        {
            Status = sucesso ? "aprovada" : "erro",
            CodigoSaida = sucesso ? CodigosSaida.Aprovada : CodigosSaida.Erro,
            ValorCentavos = 0,
            MensagemOperador = mensagem,
            Erro = erro
        };
    }

    /// <summary>
    /// Status and exit code follow Ativo alone. A terminal with Ativo true but TokenAtivo false
    /// still reports "aprovada" and exit 0, with the other flags shown beside it.
    /// </summary>
    public static ResultadoCli DeHealth(StatusTerminal status)
    {
        return new ResultadoCli
        {
            Status = status.Ativo ? "aprovada" : "erro",
            CodigoSaida = status.Ativo ? CodigosSaida.Aprovada : CodigosSaida.Erro,
            ValorCentavos = 0,
            MensagemOperador = status.Ativo ? "Terminal ativo." : "Terminal inativo.",
            Ativo = status.Ativo,
            TokenAtivo = status.TokenAtivo,
            PdvSitefAberto = status.PdvSitefAberto,
            Erro = status.Erro
        };
    }

    /// <summary>
    /// Maps the domain status to the JSON word and exit code. Negada gives ("negada", 1), and any
    /// value outside the three named ones falls to ("erro", 3).
    /// </summary>
    private static (string status, int codigo) MapStatus(Domain.Enums.StatusTransacao status) => status switch
    {
        Domain.Enums.StatusTransacao.Aprovada => ("aprovada", CodigosSaida.Aprovada),
        Domain.Enums.StatusTransacao.Negada => ("negada", CodigosSaida.Negada),
        Domain.Enums.StatusTransacao.Cancelada => ("cancelada", CodigosSaida.Cancelada),
        _ => ("erro", CodigosSaida.Erro)
    };

    /// <summary>
    /// Only null and "" become null; a string of spaces is kept as it is.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
