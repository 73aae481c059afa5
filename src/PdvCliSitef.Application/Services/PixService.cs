/*
 * Runs PIX payments and cancellations as CARTDIGI requests through the terminal service and maps
 * each reply to a result that carries the QR code. Field 701-000 tells them apart: "0" for a
 * payment, "1" for a cancellation. Payment and cancellation keep separate ID and reply pairs, so
 * each confirmation method answers the latest operation of its own kind, even if the other kind
 * ran in between. Approved payments also go into a capped in-memory history, and errors and token
 * cancellation come back as results, never as exceptions.
 */
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Services;

public sealed class PixService : IPixService
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly ICliSitefService _clisitef;
    private readonly ILogger<PixService> _logger;

    /// <summary>
    /// ID and reply of the latest payment, read by ConfirmarImpressaoPagamentoAsync.
    /// </summary>
    private string? _idPagamento;
    private RespostaSitef? _respostaPagamento;
    /// <summary>
    /// The same pair for the latest cancellation, kept apart from the payment's pair.
    /// </summary>
    private string? _idCancelamento;
    private RespostaSitef? _respostaCancelamento;

    /// <summary>
    /// The history keeps at most 50 entries, so the 51st approved payment drops the oldest one.
    /// </summary>
    private const int MaxHistorico = 50;
    private readonly List<RegistroTransacao> _historico = [];

    public PixService(ICliSitefService clisitef, ILogger<PixService> logger)
    {
        _clisitef = clisitef;
        _logger = logger;
    }

    public async Task<ResultadoPix> PagarAsync(SolicitacaoPixVenda solicitacao, CancellationToken ct = default)
    {
        _logger.LogInformation("Iniciando pagamento PIX CARTDIGI — Valor: {Valor} centavos", solicitacao.ValorCentavos);

        // Time-based eight-digit ID, so 09:30:15.42 gives "09301542". In a payment this ID fills
        // both 001-000 and 002-000.
        var id = DateTime.Now.ToString("HHmmssff");
        // 12345 cents becomes "123,45" in the pt-BR format.
        var valorFormatado = (solicitacao.ValorCentavos / 100m).ToString("F2", PtBr);

        _idPagamento = id;
        // Cleared before sending, so a failed or interrupted payment leaves nothing for the
        // confirmation to act on, rather than an older payment.
        _respostaPagamento = null;

        var solicitacaoSitef = new SolicitacaoSitef
        {
            Header = "CARTDIGI",
            Campos = new Dictionary<string, string>
            {
                ["001-000"] = id,
                ["002-000"] = id,
                ["003-000"] = valorFormatado,
                ["701-000"] = "0",
            }
        };

        try
        {
            var resposta = await _clisitef.EnviarTransacaoAsync(solicitacaoSitef, ct);
            _respostaPagamento = resposta;

            // Only a status 0 reply that has an NSU SiTef enters the history.
            // ConstruirResultadoFinanceiro also accepts an NSU host alone, so an Aprovada result
            // can be absent from the history.
            if (resposta.StatusTransacao == 0 && !string.IsNullOrEmpty(resposta.NSUSitef))
                AdicionarAoHistorico(resposta, id, solicitacao.ValorCentavos);

            return ConstruirResultadoFinanceiro(resposta);
        }
        catch (OperationCanceledException)
        {
            // Handled before the general catch, because OperationCanceledException derives from
            // Exception and would otherwise be reported as a communication error.
            _logger.LogWarning("Pagamento PIX cancelado pelo operador");
            return Cancelado();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro inesperado no pagamento PIX");
            return ErroComunicacao(ex.Message);
        }
    }

    public async Task ConfirmarImpressaoPagamentoAsync(bool imprimiu, CancellationToken ct = default)
    {
        if (_respostaPagamento is null || _idPagamento is null)
        {
            _logger.LogWarning("ConfirmarImpressaoPagamentoAsync chamado sem pagamento prévio — ignorado.");
            return;
        }

        // Without an NSU SiTef, the payment is not treated as completed here, and no CNF or NCN is
        // sent.
        if (string.IsNullOrEmpty(_respostaPagamento.NSUSitef))
        {
            _logger.LogWarning("ConfirmarImpressaoPagamento ignorado: sem NSU (transação não aprovada).");
            return;
        }

        await EnviarConfirmacaoAsync(imprimiu, _idPagamento, _respostaPagamento, "pagamento PIX", ct);
    }

    public async Task<ResultadoPix> CancelarAsync(SolicitacaoPixCancelamento solicitacao, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Iniciando cancelamento ADM carteira digital — Valor: {Valor}, Documento: {Doc}",
            solicitacao.ValorCentavos, solicitacao.Documento);

        var id = DateTime.Now.ToString("HHmmssff");
        var valorFormatado = (solicitacao.ValorCentavos / 100m).ToString("F2", PtBr);

        // Reset before sending, as in the payment, so a failed cancellation cannot be confirmed
        // with a stale reply.
        _idCancelamento = id;
        _respostaCancelamento = null;

        // Campo 003 = valor, campo 701 = subtipo, campo 002 = documento a cancelar
        var solicitacaoSitef = new SolicitacaoSitef
        {
            Header = "CARTDIGI",
            Campos = new Dictionary<string, string>
            {
                ["001-000"] = id,
                ["002-000"] = solicitacao.Documento,
                ["003-000"] = valorFormatado,
                ["701-000"] = "1",
            }
        };

        try
        {
            var resposta = await _clisitef.EnviarTransacaoAsync(solicitacaoSitef, ct);
            _respostaCancelamento = resposta;
            return ConstruirResultadoFinanceiro(resposta);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Cancelamento PIX interrompido pelo operador");
            return Cancelado();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro inesperado no cancelamento ADM PIX");
            return ErroComunicacao(ex.Message);
        }
    }

    public async Task ConfirmarImpressaoCancelamentoAsync(bool imprimiu, CancellationToken ct = default)
    {
        // Unlike the payment confirmation, there is no NSU check here, so any stored reply, even a
        // denied one, gets a CNF or NCN.
        if (_respostaCancelamento is null || _idCancelamento is null)
        {
            _logger.LogWarning("ConfirmarImpressaoCancelamentoAsync chamado sem cancelamento prévio — ignorado.");
            return;
        }

        await EnviarConfirmacaoAsync(imprimiu, _idCancelamento, _respostaCancelamento, "cancelamento PIX", ct);
    }

    /// <summary>
    /// Returns a read-only view of the live list, so later payments also show up in it.
    /// </summary>
    public IReadOnlyList<RegistroTransacao> ObterHistorico() => _historico.AsReadOnly();

    // ---- Helpers privados ----

    private static ResultadoPix ConstruirResultadoFinanceiro(RespostaSitef resposta)
    {
        // True when either NSU came back; a status 0 reply with neither NSU becomes Erro.
        var possuiNsu = !string.IsNullOrEmpty(resposta.NSUSitef) || !string.IsNullOrEmpty(resposta.NSUHost);
        // Code 1 is Negada and any other code is Erro. The operator message is copied into Erro
        // only for the Erro status.
        var status = resposta.StatusTransacao switch
        {
            0 when possuiNsu => StatusTransacao.Aprovada,
            0 => StatusTransacao.Erro,
            1 => StatusTransacao.Negada,
            _ => StatusTransacao.Erro,
        };

        return new ResultadoPix
        {
            Status = status,
            MensagemOperador = resposta.MensagemOperador,
            LinhasCupom = resposta.LinhasCupom,
            NSUSitef = resposta.NSUSitef,
            NSUHost = resposta.NSUHost,
            CodigoQrCode = resposta.CodigoQrCode,
            Erro = status == StatusTransacao.Erro ? resposta.MensagemOperador : null
        };
    }

    private async Task EnviarConfirmacaoAsync(bool imprimiu, string id, RespostaSitef resposta, string contexto, CancellationToken ct)
    {
        // CNF is sent when the receipt was printed and NCN when it was not. The fields carry the
        // original ID, product name, NSU and finalization code, with empty strings for missing
        // values.
        var header = imprimiu ? "CNF" : "NCN";
        var campos = new Dictionary<string, string>
        {
            ["001-000"] = id,
            ["010-000"] = resposta.NomeProduto ?? string.Empty,
            ["012-000"] = resposta.NSUSitef ?? string.Empty,
            ["027-000"] = resposta.CodigoFinalizacao ?? string.Empty,
        };

        _logger.LogInformation("Enviando {Header} para {Contexto} ID={Id}", header, contexto, id);

        // Any exception, including cancellation, is logged and swallowed. The stored state is
        // kept, so calling again resends.
        try
        {
            await _clisitef.EnviarTransacaoAsync(new SolicitacaoSitef { Header = header, Campos = campos }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enviar {Header} ao SiTef", header);
        }
    }

    private void AdicionarAoHistorico(RespostaSitef resposta, string id, long valorCentavos)
    {
        var registro = new RegistroTransacao
        {
            Id = id,
            DataHora = DateTime.Now,
            ValorCentavos = valorCentavos,
            NSUSitef = resposta.NSUSitef,
            NSUHost = resposta.NSUHost,
            NomeProduto = resposta.NomeProduto ?? "PIX / QR Code",
            LinhasCupom = resposta.LinhasCupom.AsReadOnly()
        };

        // Entries are appended at the end and trimmed from the front, so the list stays in
        // oldest-first order.
        _historico.Add(registro);
        if (_historico.Count > MaxHistorico)
            _historico.RemoveAt(0);
    }

    private static ResultadoPix Cancelado() => new()
    {
        Status = StatusTransacao.Cancelada,
        MensagemOperador = "Operação cancelada.",
        Erro = "Transação cancelada pelo operador."
    };

    private static ResultadoPix ErroComunicacao(string msg) => new()
    {
        Status = StatusTransacao.Erro,
        MensagemOperador = "Erro de comunicação com o TEF.",
        Erro = msg
    };
}
