/*
 * Asks the terminal for an ADM reprint, with field 501-001 enabling the reprint position, and maps
 * the reply to a result. The request ID and reply are kept so ConfirmarImpressaoAsync can answer
 * CNF or NCN for that reprint. Both public reprint methods go through EnviarAdmAsync, the specific
 * one with its NSU in field 012-000, and each call replaces the stored pair. Communication errors
 * and token cancellation are returned as results, not thrown.
 */
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Services;

public sealed class ReimpressaoService : IReimpressaoService
{
    private readonly ICliSitefService _clisitef;
    private readonly ILogger<ReimpressaoService> _logger;

    // Estado da transação atual — usado pelo ConfirmarImpressaoAsync
    private string? _ultimoId;
    private RespostaSitef? _ultimaResposta;

    public ReimpressaoService(ICliSitefService clisitef, ILogger<ReimpressaoService> logger)
    {
        _clisitef = clisitef;
        _logger = logger;
    }

    public Task<ResultadoReimpressao> ReimprimirUltimoAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("ADM Reimpressão — último comprovante");
        return EnviarAdmAsync(null, ct);
    }

    public Task<ResultadoReimpressao> ReimprimirEspecificaAsync(string nsuSitef, CancellationToken ct = default)
    {
        // A blank or whitespace NSU throws ArgumentException synchronously, before any request is
        // sent or any state changes.
        if (string.IsNullOrWhiteSpace(nsuSitef))
            throw new ArgumentException("NSU SiTef é obrigatório para reimpressão específica.", nameof(nsuSitef));

        _logger.LogInformation("ADM Reimpressão — específica NSU={NSU}", nsuSitef);
        return EnviarAdmAsync(nsuSitef, ct);
    }

    public async Task ConfirmarImpressaoAsync(bool imprimiu, CancellationToken ct = default)
    {
        // Both fields are set only when a reprint send returned. After a failed or interrupted
        // reprint the reply is null, and this call does nothing.
        if (_ultimaResposta is null || _ultimoId is null)
        {
            _logger.LogWarning("ConfirmarImpressaoAsync chamado sem reimpressão prévia — ignorado.");
            return;
        }

        // Unlike the cancellation services, no NSU is required here. Empty strings stand in for
        // any missing reply field.
        var header = imprimiu ? "CNF" : "NCN";

        var campos = new Dictionary<string, string>
        {
            ["001-000"] = _ultimoId,
            ["010-000"] = _ultimaResposta.NomeProduto ?? string.Empty,
            ["012-000"] = _ultimaResposta.NSUSitef ?? string.Empty,
            ["027-000"] = _ultimaResposta.CodigoFinalizacao ?? string.Empty,
        };

        _logger.LogInformation("Enviando {Header} para reimpressão ID={Id}", header, _ultimoId);

        // Errors are logged and swallowed, and the stored pair stays, so another call sends again.
        try
        {
            await _clisitef.EnviarTransacaoAsync(
                new SolicitacaoSitef { Header = header, Campos = campos }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enviar {Header} para o SiTef", header);
        }
    }

    private async Task<ResultadoReimpressao> EnviarAdmAsync(string? nsuSitef, CancellationToken ct)
    {
        // Eight-digit time-based ID, so 16:42:07.05 gives "16420705". Field 002-000 gets a
        // separate yyyyMMddHHmmss stamp.
        var id = DateTime.Now.ToString("HHmmssff");
        _ultimoId = id;
        // Cleared before sending, so a failed reprint cannot be confirmed with an earlier reply.
        _ultimaResposta = null;

        var solicitacao = new SolicitacaoSitef
        {
            Header = "ADM",
            Campos = new Dictionary<string, string>
            {
                ["001-000"] = id,
                ["002-000"] = DateTime.Now.ToString("yyyyMMddHHmmss"),
                ["501-001"] = ControleTransacoesSitef.ReimpressaoAdministrativa(),
            }
        };
        // As in a cancellation, a specific transaction's NSU goes in field 012-000.
        if (nsuSitef is not null)
            solicitacao.Campos["012-000"] = nsuSitef;

        try
        {
            var resposta = await _clisitef.EnviarTransacaoAsync(solicitacao, ct);
            _ultimaResposta = resposta;
            return ConstruirResultado(resposta);
        }
        catch (OperationCanceledException)
        {
            // This catch must come before the general one, since OperationCanceledException is
            // also an Exception.
            _logger.LogWarning("Reimpressão cancelada pelo operador");
            return new ResultadoReimpressao
            {
                Status = StatusTransacao.Cancelada,
                MensagemOperador = "Operação cancelada.",
                Erro = "Transação cancelada pelo operador."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro inesperado ao realizar reimpressão ADM");
            return new ResultadoReimpressao
            {
                Status = StatusTransacao.Erro,
                MensagemOperador = "Erro de comunicação com o TEF.",
                Erro = ex.Message
            };
        }
    }

    private static ResultadoReimpressao ConstruirResultado(RespostaSitef resposta)
    {
        // Any status 0 counts as Aprovada here, with or without an NSU. Code 1 is Negada, and
        // anything else is Erro, which also copies the operator message into Erro.
        var status = resposta.StatusTransacao switch
        {
            0 => StatusTransacao.Aprovada,
            1 => StatusTransacao.Negada,
            _ => StatusTransacao.Erro,
        };

        return new ResultadoReimpressao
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
