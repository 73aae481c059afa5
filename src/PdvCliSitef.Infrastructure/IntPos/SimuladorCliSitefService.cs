/*
 * Stands in for the PDVSiTef host in homologation mode: every request is answered in this process
 * after AtrasoSimulacaoMs, and the token can cut the wait short. CNF and NCN are acknowledged. With
 * the "por-valor" scenario the cents of field 003-000 pick the outcome of any other request: 51 is
 * denied (status 1), 52 fails (status 2) and every other amount, or no amount, is approved. An
 * approval carries new NSUs, a product name, a finalization code and receipt lines built from the
 * request, and a PIX payment also a QR code text. Nothing is kept between requests.
 */
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.IntPos;

public sealed class SimuladorCliSitefService : ICliSitefService
{
    private readonly ConfiguracaoSitef _config;

    public SimuladorCliSitefService(ConfiguracaoSitef config)
    {
        _config = config;
    }

    public async Task<RespostaSitef> EnviarTransacaoAsync(SolicitacaoSitef solicitacao, CancellationToken ct = default)
    {
        await Task.Delay(_config.AtrasoSimulacaoMs, ct);

        var pedido = solicitacao.Campos;
        var identificacao = pedido.GetValueOrDefault("001-000", string.Empty);
        var valor = pedido.GetValueOrDefault("003-000");
        var status = solicitacao.Header is "CNF" or "NCN" ? 0 : StatusPorValor(valor);
        var campos = new Dictionary<string, string> { ["001-000"] = identificacao, ["009-000"] = status.ToString() };

        if (status != 0 || solicitacao.Header is "CNF" or "NCN")
        {
            var mensagem = status switch
            {
                0 => $"HMG: {solicitacao.Header} registrado.",
                1 => "HMG: transacao negada pelo simulador.",
                _ => "HMG: falha simulada na transacao."
            };
            campos["030-000"] = mensagem;
            return new RespostaSitef
            {
                Sucesso = status == 0,
                Campos = campos,
                StatusTransacao = status,
                MensagemOperador = mensagem,
                Identificacao = identificacao
            };
        }

        var agora = DateTime.Now;
        var nsuSitef = agora.ToString("HHmmssfff");
        var nsuHost = Random.Shared.Next(100000, 1000000).ToString();
        var produto = solicitacao.Header switch
        {
            "CRT" => pedido.ContainsKey("018-000") ? "CREDITO" : "DEBITO",
            "CARTDIGI" => "PIX",
            "CNC" => "CANCELAMENTO",
            _ => "REIMPRESSAO"
        };
        var finalizacao = $"{agora:yyyyMMdd}{nsuSitef}";
        var linhas = new List<string> { "SIMULADOR PDVCLISITEF - HOMOLOGACAO", produto };
        if (valor is not null) linhas.Add($"VALOR: R$ {valor}");
        if (pedido.TryGetValue("018-000", out var parcelas)) linhas.Add($"PARCELAS: {parcelas}");
        linhas.Add($"NSU SITEF: {nsuSitef}  NSU HOST: {nsuHost}");
        linhas.Add($"DATA: {agora:dd/MM/yyyy}  HORA: {agora:HH:mm:ss}");
        linhas.Add("SEM VALOR FISCAL");

        string? qrCode = null;
        if (solicitacao.Header == "CARTDIGI" && pedido.GetValueOrDefault("701-000") == "0")
        {
            qrCode = $"PIX-HMG|ID={identificacao}|VALOR={valor}|NSU={nsuSitef}";
            campos[CliSitefService.CampoQrCode] = qrCode;
        }

        campos["010-000"] = produto;
        campos["012-000"] = nsuHost;
        campos["013-000"] = nsuSitef;
        campos["027-000"] = finalizacao;
        campos["030-000"] = "HMG: transacao aprovada pelo simulador.";
        for (var i = 0; i < linhas.Count; i++)
            campos[$"029-{i + 1:000}"] = linhas[i];

        return new RespostaSitef
        {
            Sucesso = true,
            Campos = campos,
            StatusTransacao = 0,
            MensagemOperador = campos["030-000"],
            NSUSitef = nsuSitef,
            NSUHost = nsuHost,
            NomeProduto = produto,
            CodigoFinalizacao = finalizacao,
            Identificacao = identificacao,
            CodigoQrCode = qrCode,
            LinhasCupom = linhas
        };
    }

    /// <summary>O simulador nunca deixa resposta pendente.</summary>
    public Task<bool> VerificarPendenciaAsync() => Task.FromResult(false);

    private int StatusPorValor(string? valor)
    {
        if (_config.CenarioSimulacao != "por-valor" || valor is not { Length: >= 2 })
            return 0;

        return valor[^2..] switch
        {
            "51" => 1,
            "52" => 2,
            _ => 0
        };
    }
}
