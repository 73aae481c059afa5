/*
 * Runs a card sale through the terminal client and keeps what is needed to confirm it afterwards.
 * RealizarVendaAsync first lets the optional synchronizer validate the terminal configuration. It
 * then builds a "CRT" request from the amount and installments and records the sale as pending
 * before sending it. On approval it adds the sale to the session history, re-records the pending
 * sale with the response data and may save a PDF receipt. The id, coupon, amount and response of
 * the latest sale live in fields, so ConfirmarImpressaoAsync must follow RealizarVendaAsync before
 * the next sale starts, and it sends "CNF" or "NCN" for that sale, then drops its pending
 * record.
 */
using System.Globalization;
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Entities;
using PdvCliSitef.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace PdvCliSitef.Application.Services;

/// <summary>
/// Gerencia o fluxo completo de uma venda via CliSiTef.
/// Mantém um histórico interno de transações confirmadas (para suporte a cancelamento)
/// e o estado da transação em andamento (para confirmação pós-impressão).
/// </summary>
public sealed class VendaService : IVendaService
{
    // Cultura pt-BR usada para formatar o valor em reais enviado ao SiTef.
    // A Automação espera separador decimal como vírgula: "1010,00"
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly ICliSitefService       _clisitef;
    private readonly ConfiguracaoSitef      _config;
    private readonly ILogger<VendaService>  _logger;
    /// <summary>
    /// Both optional dependencies may be null; every use goes through a null check or ?., so a sale
    /// still runs without a pending-sale store or configuration sync.
    /// </summary>
    private readonly VendaPendenteStore?    _pendencias;
    private readonly IConfiguracaoTerminalSincronizador? _sincronizador;

    // Estado da transação atual (para confirmação pós-impressão)
    private string?          _ultimoId;
    private string?          _ultimoCupomFiscal;
    /// <summary>
    /// Stays null when the send throws, which turns a later ConfirmarImpressaoAsync into a no-op.
    /// </summary>
    private RespostaSitef?   _ultimaResposta;
    private long             _ultimoValorCentavos;

    // Histórico de transações confirmadas (para o combobox de cupons dentro do modal)
    private const int MaxHistorico = 50;
    /// <summary>
    /// Approved sales, oldest at index 0; AdicionarAoHistorico trims from the front once the count
    /// passes MaxHistorico.
    /// </summary>
    private readonly List<RegistroTransacao> _historico = new();

    /// <summary>
    /// Only stores dependencies; the terminal is first contacted when a sale starts.
    /// </summary>
    public VendaService(
        ICliSitefService      clisitef,
        ConfiguracaoSitef     config,
        ILogger<VendaService> logger,
        VendaPendenteStore?   pendencias = null,
        IConfiguracaoTerminalSincronizador? sincronizador = null)
    {
        _clisitef  = clisitef;
        _config    = config;
        _logger    = logger;
        _pendencias = pendencias;
        _sincronizador = sincronizador;
    }

    // ------------------------------------------------------------------ 
    // Venda
    // ------------------------------------------------------------------ 

    public async Task<ResultadoVenda> RealizarVendaAsync(SolicitacaoVenda solicitacao, CancellationToken ct = default)
    {
        // Configuration is checked before anything else. A failure returns Falhou without touching
        // the last-sale fields or the pending store, so the previous sale can still be confirmed.
        try
        {
            if (_sincronizador is not null)
            {
                await _sincronizador.GarantirConfiguracaoValidaAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a Falhou result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao obter configuracao valida do terminal antes da venda.");
            return new ResultadoVenda
            {
                Status = StatusTransacao.Falhou,
                MensagemOperador = "Nao foi possivel atualizar a configuracao do terminal.",
                Erro = ex.Message
            };
        }

        // Installments outside 1..18 are pulled into range, so 0 becomes 1 and 24 becomes 18. Only
        // CreditoVista with more than one installment switches type: CreditoVista with 3 is sent as
        // CreditoParceladoEstabelecimento, while any other type with 3 keeps its type.
        int numeroParcelas = Math.Clamp(solicitacao.NumeroParcelas, 1, 18);
        TipoPagamento tipoPagamento = solicitacao.TipoPagamento == TipoPagamento.CreditoVista && numeroParcelas > 1
            ? TipoPagamento.CreditoParceladoEstabelecimento
            : solicitacao.TipoPagamento;

        _logger.LogInformation(
            "Iniciando venda CRT — Valor: {Valor} centavos, Tipo: {TipoPagamento}, Parcelas: {Parcelas}",
            solicitacao.ValorCentavos, tipoPagamento, numeroParcelas);

        // The id is the time of day to hundredths, 8 digits (14:05:09.37 gives "14050937"). The
        // coupon is date and time to the second, 14 digits. Each reads the clock separately.
        var id           = DateTime.Now.ToString("HHmmssff");
        var cupomFiscal  = DateTime.Now.ToString("yyyyMMddHHmmss");
        // Integer centavos become decimal reais before formatting: 12345 gives 123.45, sent as
        // "123,45" because F2 in pt-BR has no thousands separator.
        var valorReais   = solicitacao.ValorCentavos / 100m;

        var campos = new Dictionary<string, string>
        {
            ["001-000"] = id,
            ["002-000"] = cupomFiscal,
            ["003-000"] = valorReais.ToString("F2", PtBr),
            ["501-001"] = ControleTransacoesSitef.Venda(tipoPagamento)
        };

        // Installment fields go only with credit types; the count is zero-padded to two digits, so
        // 3 becomes "03".
        if (tipoPagamento is TipoPagamento.CreditoVista or TipoPagamento.CreditoParceladoEstabelecimento)
        {
            campos["017-000"] = "0";
            campos["018-000"] = numeroParcelas.ToString("00", CultureInfo.InvariantCulture);
        }

        // Persiste estado da transacao
        _ultimoId           = id;
        _ultimoCupomFiscal  = cupomFiscal;
        // Cleared so that, if the send below throws, ConfirmarImpressaoAsync finds no response and
        // does not confirm the previous sale.
        _ultimaResposta     = null;
        _ultimoValorCentavos = solicitacao.ValorCentavos;
        // The sale is recorded as pending before the terminal is contacted, with empty NSU and
        // finalization code, so a send that is interrupted leaves a record when
        // ManterPendenciaSeInterrompida is set.
        _pendencias?.Adicionar(new VendaPendenteConfirmacao
        {
            Id = id,
            ValorCentavos = solicitacao.ValorCentavos,
            Identificacao = id,
            CupomFiscal = cupomFiscal,
            NSUSitef = string.Empty,
            CodigoFinalizacao = string.Empty,
            MensagemOperador = "Venda aprovada no SiTef, aguardando dados de retorno para confirmacao."
        });

        var solicitacaoSitef = new SolicitacaoSitef
        {
            Header = "CRT",
            Campos = campos
        };

        // Executa a transação via Façade
        try
        {
            var resposta = await _clisitef.EnviarTransacaoAsync(solicitacaoSitef, ct);
            _ultimaResposta = resposta;

            // Approval means status 0 with a non-empty NSU, the same test ConstruirResultado uses
            // for Aprovada. Only then is the sale kept in history and its pending record re-added
            // under the same id with the response data. Declined or NSU-less answers drop the
            // pending record.
            if (resposta.StatusTransacao == 0 && !string.IsNullOrEmpty(resposta.NSUSitef))
            {
                AdicionarAoHistorico(resposta);
                SalvarPendenciaCompleta(id, cupomFiscal, solicitacao.ValorCentavos, resposta);
            }
            else
            {
                _pendencias?.Remover(id);
            }

            // Never throws. Returns null when saving is off, the sale is not approved, there are
            // no receipt lines or writing fails.
            var comprovantePdf = TentarSalvarComprovantePdf(resposta, id, cupomFiscal, solicitacao.ValorCentavos);

            return ConstruirResultado(resposta, id, cupomFiscal, comprovantePdf);
        }
        catch (OperationCanceledException)
        {
            // By default an interrupted or failed send removes the pending record;
            // ManterPendenciaSeInterrompida keeps it.
            if (!solicitacao.ManterPendenciaSeInterrompida)
                _pendencias?.Remover(id);
            _logger.LogWarning("Venda cancelada pelo operador");
            return new ResultadoVenda
            {
                Status = StatusTransacao.Cancelada,
                MensagemOperador = "Operação cancelada.",
                Erro = "Transação cancelada pelo operador."
            };
        }
        catch (Exception ex)
        {
            if (!solicitacao.ManterPendenciaSeInterrompida)
                _pendencias?.Remover(id);
            _logger.LogError(ex, "Erro inesperado ao realizar venda");
            return new ResultadoVenda
            {
                Status = StatusTransacao.Falhou,
                MensagemOperador = "Erro de comunicação com o TEF.",
                Erro = ex.Message
            };
        }
    }

    // ------------------------------------------------------------------ 
    // Confirmação de impressão
    // Deve ser chamado após a impressão do cupom.
    // ------------------------------------------------------------------ 

    public async Task ConfirmarImpressaoAsync(bool imprimiu, CancellationToken ct = default)
    {
        // Needs a response from the last RealizarVendaAsync. Before any sale, or after one whose
        // send threw, nothing is sent.
        if (_ultimaResposta is null || _ultimoId is null)
        {
            _logger.LogWarning("ConfirmarImpressaoAsync chamado sem transação prévia — ignorado.");
            return;
        }

        if (string.IsNullOrEmpty(_ultimaResposta.NSUSitef))
        {
            _logger.LogWarning("ConfirmarImpressaoAsync ignorado: transação sem NSU (falha de comunicação).");
            return;
        }

        // CNF quando o cupom foi impresso; caso contrário, NCN.
        var header = imprimiu ? "CNF" : "NCN";

        // Field 012-000 takes NSUHost when it is not blank and falls back to NSUSitef; other
        // missing values go as empty strings.
        var campos = new Dictionary<string, string>
        {
            ["001-000"] = _ultimoId,
            ["002-000"] = _ultimoCupomFiscal ?? string.Empty,
            ["010-000"] = _ultimaResposta.NomeProduto ?? string.Empty,
            ["012-000"] = string.IsNullOrWhiteSpace(_ultimaResposta.NSUHost)
                ? _ultimaResposta.NSUSitef ?? string.Empty
                : _ultimaResposta.NSUHost,
            ["027-000"] = _ultimaResposta.CodigoFinalizacao ?? string.Empty
        };

        _logger.LogInformation("Enviando {Header} para transação ID={Id}", header, _ultimoId);

        // Any exception, cancellation included, is logged and rethrown, so the caller knows the
        // confirmation did not reach the terminal and keeps the sale pending.
        try
        {
            var solicitacao = new SolicitacaoSitef { Header = header, Campos = campos };
            // The last-sale fields are not cleared afterwards, so a second call sends the same
            // confirmation again.
            await _clisitef.EnviarTransacaoAsync(solicitacao, ct);
            // Once sent, the sale is no longer pending.
            _pendencias?.Remover(_ultimoId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enviar {Header} para o SiTef", header);
            throw;
        }
    }

    // ------------------------------------------------------------------ 
    // Acesso ao histórico (para o combobox de cupons no modal)
    // ------------------------------------------------------------------ 

    /// <summary>Retorna a última transação confirmada, ou null se não houver nenhuma.</summary>
    public RegistroTransacao? ObterUltimaTransacao() =>
        _historico.Count > 0 ? _historico[^1] : null;

    /// <summary>Retorna todas as transações confirmadas da sessão (em ordem cronológica).</summary>
    public IReadOnlyList<RegistroTransacao> ObterHistorico() =>
        _historico.AsReadOnly();

    // ------------------------------------------------------------------ 
    // Helpers privados
    // ------------------------------------------------------------------ 

    private void AdicionarAoHistorico(RespostaSitef resposta)
    {
        // Reads _ultimoId and _ultimoValorCentavos, so it must run after RealizarVendaAsync has
        // set them for this sale. NSUSitef! relies on the caller's non-empty check. LinhasCupom
        // wraps the response's list rather than copying it.
        var registro = new RegistroTransacao
        {
            Id             = _ultimoId             ?? string.Empty,
            DataHora       = DateTime.Now,
            ValorCentavos  = _ultimoValorCentavos,
            NSUSitef       = resposta.NSUSitef!,
            NSUHost        = resposta.NSUHost,
            NomeProduto    = resposta.NomeProduto,
            LinhasCupom    = resposta.LinhasCupom.AsReadOnly()
        };

        // At the 51st approval the entry at index 0 is removed, leaving 50.
        _historico.Add(registro);

        // Mantém no máximo MaxHistorico registros
        if (_historico.Count > MaxHistorico)
            _historico.RemoveAt(0);
    }

    private void SalvarPendenciaCompleta(
        string id,
        string cupomFiscal,
        long valorCentavos,
        RespostaSitef resposta)
    {
        // Does nothing without a store. Otherwise it re-adds the sale under the same id with NSU,
        // finalization code and receipt lines from the response; Identificacao falls back to the
        // local id.
        if (_pendencias is null)
            return;

        _pendencias.Adicionar(new VendaPendenteConfirmacao
        {
            Id = id,
            ValorCentavos = valorCentavos,
            Identificacao = resposta.Identificacao ?? id,
            CupomFiscal = cupomFiscal,
            NomeProduto = resposta.NomeProduto,
            NSUSitef = resposta.NSUSitef ?? string.Empty,
            NSUHost = resposta.NSUHost,
            CodigoFinalizacao = resposta.CodigoFinalizacao ?? string.Empty,
            MensagemOperador = resposta.MensagemOperador,
            LinhasCupom = resposta.LinhasCupom
        });
    }

    private static ResultadoVenda ConstruirResultado(
        RespostaSitef resposta,
        string identificacao,
        string cupomFiscal,
        string? caminhoPdfComprovante)
    {
        // Status 0 with an NSU gives Aprovada, and 0 without one gives Falhou. 1 gives Negada, and
        // anything else, such as 2, gives Falhou. Erro is set to the operator message only for
        // Falhou.
        var status = resposta.StatusTransacao switch
        {
            0 when !string.IsNullOrEmpty(resposta.NSUSitef) => StatusTransacao.Aprovada,
            0                                                 => StatusTransacao.Falhou,
            1                                                 => StatusTransacao.Negada,
            _                                                 => StatusTransacao.Falhou,
        };

        // One list instance backs both receipt properties, so changing one changes the other.
        var linhas = resposta.LinhasCupom;

        return new ResultadoVenda
        {
            Status                    = status,
            MensagemOperador          = resposta.MensagemOperador,
            LinhasCupomEstabelecimento = linhas,
            LinhasCupomCliente         = linhas,
            NSUSitef                  = resposta.NSUSitef,
            NSUHost                   = resposta.NSUHost,
            Identificacao             = resposta.Identificacao ?? identificacao,
            CupomFiscal               = cupomFiscal,
            NomeProduto               = resposta.NomeProduto,
            CodigoFinalizacao         = resposta.CodigoFinalizacao,
            CaminhoPdfComprovante     = caminhoPdfComprovante,
            Erro                      = status is StatusTransacao.Falhou
                ? resposta.MensagemOperador
                : null
        };
    }

    private string? TentarSalvarComprovantePdf(
        RespostaSitef resposta,
        string identificacao,
        string cupomFiscal,
        long valorCentavos)
    {
        // Any single condition here skips the PDF: saving turned off, a status other than 0, a
        // blank NSU, no receipt lines or no target directory.
        if (!_config.SalvarComprovantesAutomaticamente ||
            resposta.StatusTransacao != 0 ||
            string.IsNullOrWhiteSpace(resposta.NSUSitef) ||
            resposta.LinhasCupom.Count == 0 ||
            string.IsNullOrWhiteSpace(_config.DiretorioComprovantes))
        {
            return null;
        }

        try
        {
            // CreateDirectory does nothing when the folder exists. Any failure below is caught,
            // logged as a warning and returns null, leaving the sale result unchanged.
            Directory.CreateDirectory(_config.DiretorioComprovantes);

            var nomeArquivo = MontarNomeArquivoComprovante(
                resposta, identificacao, cupomFiscal, valorCentavos);

            var caminhoCompleto = Path.Combine(_config.DiretorioComprovantes, nomeArquivo);

            CupomPdfService.Salvar(resposta.LinhasCupom, caminhoCompleto);

            _logger.LogInformation(
                "Comprovante PDF salvo em {CaminhoArquivo}",
                caminhoCompleto);

            return caminhoCompleto;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Venda aprovada, mas nao foi possivel salvar o comprovante PDF em {DiretorioComprovantes}",
                _config.DiretorioComprovantes);

            return null;
        }
    }

    private static string MontarNomeArquivoComprovante(
        RespostaSitef resposta,
        string identificacao,
        string cupomFiscal,
        long valorCentavos)
    {
        // Prefers the NSU for the name and uses the local id when the NSU is blank.
        var referenciaTransacao = !string.IsNullOrWhiteSpace(resposta.NSUSitef)
            ? resposta.NSUSitef
            : identificacao;

        // Builds a name like "<yyyyMMdd_HHmmss>_cupom-<coupon>_nsu-659295_valor-12345.pdf" from
        // the current time, the cleaned coupon, the reference and the raw centavos.
        var partes = new[]
        {
            DateTime.Now.ToString("yyyyMMdd_HHmmss"),
            $"cupom-{LimparParteNomeArquivo(cupomFiscal)}",
            $"nsu-{LimparParteNomeArquivo(referenciaTransacao)}",
            $"valor-{valorCentavos}"
        };

        return string.Join("_", partes) + ".pdf";
    }

    private static string LimparParteNomeArquivo(string? valor)
    {
        // A blank part becomes "sem-info", so the name keeps all four segments.
        if (string.IsNullOrWhiteSpace(valor))
            return "sem-info";

        var invalidos = Path.GetInvalidFileNameChars();
        // Trims the value, then replaces each character the platform forbids in file names with
        // '-', so "12/34" becomes "12-34".
        return new string(valor.Trim().Select(c => invalidos.Contains(c) ? '-' : c).ToArray());
    }
}
