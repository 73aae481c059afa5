/*
 * At start-up, confirms through the CLI each sale that a crash or a lost answer left in
 * VendaPendenteStore (pendencia-venda --acao aprovar --id <id>), one at a time, and logs each
 * outcome. A sale the CLI cannot confirm stays stored for the pending-approval screen.
 */
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Services;
using PdvCliSitef.WPF.Cli;

namespace PdvCliSitef.WPF.Services;

public sealed class RecuperacaoPendenciasStartupService
{
    private readonly VendaPendenteStore _store;
    private readonly CliProcessRunner _cli;
    private readonly ILogger<RecuperacaoPendenciasStartupService> _logger;

    public RecuperacaoPendenciasStartupService(
        VendaPendenteStore store,
        CliProcessRunner cli,
        ILogger<RecuperacaoPendenciasStartupService> logger)
    {
        _store = store;
        _cli = cli;
        _logger = logger;
    }

    public async Task ConfirmarPendenciasDeQuedaAsync(CancellationToken ct = default)
    {
        foreach (var pendencia in _store.ObterTodas())
        {
            var (comando, resultado) = await _cli.ExecutarAsync(
                ["pendencia-venda", "--acao", "aprovar", "--id", pendencia.Id], ct: ct);

            if (resultado.Status == "aprovada")
                _logger.LogInformation("Pendencia {Id} confirmada na inicializacao ({Comando}): {Mensagem}", pendencia.Id, comando, resultado.MensagemOperador);
            else
                _logger.LogWarning("Pendencia {Id} nao confirmada na inicializacao ({Comando}): {Erro}", pendencia.Id, comando, resultado.Erro ?? resultado.MensagemOperador);
        }
    }
}
