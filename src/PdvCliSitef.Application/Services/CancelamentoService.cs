/*
 * Sends a CNC cancellation request through the injected terminal service and maps the raw reply to
 * a result with a status. It also keeps the request ID and the reply so that
 * ConfirmarImpressaoAsync can answer for that same cancellation. The two fields are a single
 * pending slot per instance, and every CancelarAsync overwrites them. Failures are never thrown to
 * the caller; they come back as Cancelada or Erro results.
 */
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Services;

public sealed class CancelamentoService : ICancelamentoService
{
    /// <summary>
    /// A fixed pt-BR culture makes amounts always use a comma as the decimal separator, whatever
    /// the machine culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly ICliSitefService _clisitef;
    private readonly ILogger<CancelamentoService> _logger;

    private string? _ultimoId;
    private RespostaSitef? _ultimaResposta;

    public CancelamentoService(ICliSitefService clisitef, ILogger<CancelamentoService> logger)
    {
        _clisitef = clisitef;
        _logger = logger;
    }

    public async Task<ResultadoCancelamento> CancelarAsync(SolicitacaoCancelamento solicitacao, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Iniciando cancelamento CNC — Valor: {Valor} centavos, NSU original: {NSU}, Tipo: {TipoPagamento}",
            solicitacao.ValorCentavos,
            solicitacao.NsuSitef ?? "(última transação)",
            solicitacao.TipoPagamento);

        // The eight-digit ID is built from hours, minutes, seconds and hundredths, so 14:05:09.37
        // gives "14050937". It is sent again as field 001-000 of the confirmation.
        var id = DateTime.Now.ToString("HHmmssff");
        var data = DateTime.Now.ToString("yyyyMMddHHmmss");

        // Cents become a two-decimal amount: 12345 gives 123.45m, which is formatted as "123,45".
        var valor = solicitacao.ValorCentavos / 100m;
        var valorFormatado = valor.ToString("F2", PtBr);

        var campos = new Dictionary<string, string>
        {
            ["001-000"] = id,
            ["002-000"] = data,
            ["003-000"] = valorFormatado,
            ["501-001"] = ControleTransacoesSitef.Cancelamento(solicitacao.TipoPagamento),
        };

        if (!string.IsNullOrWhiteSpace(solicitacao.NsuSitef))
        {
            // Quando NSU fornecido, usa o campo 012-000 para cancelar transação específica
            campos["012-000"] = solicitacao.NsuSitef;
        }

        // The reply is cleared before sending. If the send throws or is cancelled,
        // ConfirmarImpressaoAsync then finds no reply and does nothing, instead of confirming an
        // earlier cancellation.
        _ultimoId = id;
        _ultimaResposta = null;

        var solicitacaoSitef = new SolicitacaoSitef
        {
            Header = "CNC",
            Campos = campos
        };

        try
        {
            var resposta = await _clisitef.EnviarTransacaoAsync(solicitacaoSitef, ct);
            _ultimaResposta = resposta;
            return ConstruirResultado(resposta);
        }
        catch (OperationCanceledException)
        {
            // This catch comes before the general handler because OperationCanceledException
            // derives from Exception. Token cancellation therefore becomes a Cancelada result, not
            // an error.
            _logger.LogWarning("Cancelamento interrompido pelo operador");
            return new ResultadoCancelamento
            {
                Status = StatusTransacao.Cancelada,
                MensagemOperador = "Operação cancelada.",
                Erro = "Transação cancelada pelo operador."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro inesperado ao realizar cancelamento CNC");
            return new ResultadoCancelamento
            {
                Status = StatusTransacao.Erro,
                MensagemOperador = "Erro de comunicação com o TEF.",
                Erro = ex.Message
            };
        }
    }

    public async Task ConfirmarImpressaoAsync(bool imprimiu, CancellationToken ct = default)
    {
        // Both the ID and the reply exist only after a CancelarAsync whose send returned;
        // otherwise there is nothing to confirm.
        if (_ultimaResposta is null || _ultimoId is null)
        {
            _logger.LogWarning("ConfirmarImpressaoAsync chamado sem cancelamento prévio — ignorado.");
            return;
        }

        // ConstruirResultado maps a reply without an NSU to Erro, so no confirmation is sent for
        // it.
        if (string.IsNullOrEmpty(_ultimaResposta.NSUSitef))
        {
            _logger.LogWarning("ConfirmarImpressaoAsync ignorado: cancelamento sem NSU.");
            return;
        }

        var header = imprimiu ? "CNF" : "NCN";

        var campos = new Dictionary<string, string>
        {
            ["001-000"] = _ultimoId,
            ["010-000"] = _ultimaResposta.NomeProduto ?? string.Empty,
            ["012-000"] = _ultimaResposta.NSUSitef ?? string.Empty,
            ["027-000"] = _ultimaResposta.CodigoFinalizacao ?? string.Empty,
        };

        _logger.LogInformation("Enviando {Header} para cancelamento ID={Id}", header, _ultimoId);

        // Send errors are logged and swallowed, so the caller never learns whether the CNF or NCN
        // arrived. The stored state is not cleared, so a second call sends again.
        try
        {
            await _clisitef.EnviarTransacaoAsync(
                new SolicitacaoSitef { Header = header, Campos = campos }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enviar {Header} ao SiTef", header);
        }
    }

    private static ResultadoCancelamento ConstruirResultado(RespostaSitef resposta)
    {
        // Status 0 counts as approved only when an NSU came back. Status 0 without an NSU, and any
        // code other than 0 or 1, become Erro, and only then is the operator message copied into
        // Erro.
        var status = resposta.StatusTransacao switch
        {
            0 when !string.IsNullOrEmpty(resposta.NSUSitef) => StatusTransacao.Aprovada,
            0 => StatusTransacao.Erro,
            1 => StatusTransacao.Negada,
            _ => StatusTransacao.Erro,
        };

        return new ResultadoCancelamento
        {
            Status = status,
            MensagemOperador = resposta.MensagemOperador,
            LinhasCupom = resposta.LinhasCupom,
            NSUSitef = resposta.NSUSitef,
            NSUHost = resposta.NSUHost,
            Erro = status == StatusTransacao.Erro ? resposta.MensagemOperador : null
        };
    }
}
