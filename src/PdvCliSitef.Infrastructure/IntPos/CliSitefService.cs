/*
 * Talks to the PDVSiTef host through IntPos files. Each request is written in ISO-8859-1 under a
 * temporary name in DiretorioReq and then renamed to IntPos.001, so the host never reads half a
 * file. The answer is the IntPos.001 in DiretorioResp whose 001-000 repeats the request's; it is
 * polled until TimeoutSegundos runs out or the token is cancelled, then read, deleted and mapped to
 * a RespostaSitef. An answer file for another request is left where it is.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.IntPos;

public sealed class CliSitefService : ICliSitefService
{
    /// <summary>Campo em que o PDVSiTef devolve o texto do QR Code de um CARTDIGI.</summary>
    public const string CampoQrCode = "107-000";
    private const string NomeArquivo = "IntPos.001";
    private static readonly TimeSpan IntervaloConsulta = TimeSpan.FromMilliseconds(200);

    private readonly ConfiguracaoSitef _config;
    private readonly ILogger<CliSitefService> _logger;

    public CliSitefService(ConfiguracaoSitef config, ILogger<CliSitefService> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task<RespostaSitef> EnviarTransacaoAsync(SolicitacaoSitef solicitacao, CancellationToken ct = default)
    {
        var identificacao = solicitacao.Campos.GetValueOrDefault("001-000", string.Empty);
        var texto = new StringBuilder().Append("000-000 = ").Append(solicitacao.Header).Append("\r\n");
        foreach (var (chave, valor) in solicitacao.Campos)
            texto.Append(chave).Append(" = ").Append(valor).Append("\r\n");
        texto.Append("999-999 = 0\r\n");

        Directory.CreateDirectory(_config.DiretorioReq);
        var temporario = Path.Combine(_config.DiretorioReq, "IntPos.tmp");
        await File.WriteAllTextAsync(temporario, texto.ToString(), Encoding.Latin1, ct);
        File.Move(temporario, Path.Combine(_config.DiretorioReq, NomeArquivo), overwrite: true);
        _logger.LogInformation("{Header} gravado em {Diretorio} (001-000 = {Id})", solicitacao.Header, _config.DiretorioReq, identificacao);

        var arquivoResposta = Path.Combine(_config.DiretorioResp, NomeArquivo);
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(_config.TimeoutSegundos));
        while (true)
        {
            if (File.Exists(arquivoResposta))
            {
                var campos = IntPosParser.Parse(await File.ReadAllTextAsync(arquivoResposta, Encoding.Latin1, ct));
                if (campos.GetValueOrDefault("001-000") == identificacao)
                {
                    File.Delete(arquivoResposta);
                    return Mapear(campos);
                }
            }

            try
            {
                await Task.Delay(IntervaloConsulta, limite.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"O PDVSiTef nao respondeu ao {solicitacao.Header} em {_config.TimeoutSegundos} segundos.");
            }
        }
    }

    public Task<bool> VerificarPendenciaAsync()
        => Task.FromResult(File.Exists(Path.Combine(_config.DiretorioResp, NomeArquivo)));

    private static RespostaSitef Mapear(Dictionary<string, string> campos)
    {
        var status = campos.GetValueOrDefault("009-000") is "0" or "00" ? 0 : 1;
        return new RespostaSitef
        {
            Sucesso = status == 0,
            Campos = campos,
            StatusTransacao = status,
            MensagemOperador = campos.GetValueOrDefault("030-000", string.Empty),
            NomeProduto = campos.GetValueOrDefault("010-000"),
            NSUHost = campos.GetValueOrDefault("012-000"),
            NSUSitef = campos.GetValueOrDefault("013-000"),
            CodigoFinalizacao = campos.GetValueOrDefault("027-000"),
            Identificacao = campos.GetValueOrDefault("001-000"),
            CodigoQrCode = campos.GetValueOrDefault(CampoQrCode),
            LinhasCupom = campos
                .Where(c => c.Key.StartsWith("029-", StringComparison.Ordinal))
                .OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => c.Value)
                .ToList()
        };
    }
}
