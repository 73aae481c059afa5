/*
 * Real payments over IntPos files (CliSitefService), after activation, through the built CLI and
 * the PDVSiTef stand-in, whose log shows each request it received.
 */
namespace PdvCliSitef.Tests;

/// <summary>
/// Drives real payment flows through Ambiente.Operando, which prepares an activated environment;
/// after each CLI run the tests inspect the JSON result, the requests received per header via
/// Requisicoes, and the Pendentes and VendasPendentes files. A sale is confirmed with one CNF right
/// away unless --pendenciar-confirmacao is given, in which case it is stored in VendasPendentes
/// under a pendenciaId until pendencia-venda sends CNF or NCN for that id. Each test uses its own
/// environment, so the request counts it checks come only from its own commands.
/// </summary>
public class IntPosTests
{
    [Fact]
    public void VendaAprovadaEConfirmadaSemDeixarPendencia()
    {
        using var ambiente = Ambiente.Operando();

        var resultado = ambiente.Executar("venda --valor 1500");

        Assert.Equal(("aprovada", 0), (resultado.Campo("status"), resultado.Codigo));
        Assert.Equal("PDVSITEF (STAND-IN)", resultado.Linhas[0]);
        Assert.Contains($"NSU SITEF: {resultado.Campo("nsuSitef")}  NSU HOST: {resultado.Campo("nsuHost")}", resultado.Linhas);
        // An immediately confirmed sale has an empty pendenciaId, sends exactly one CNF and leaves
        // Pendentes empty and VendasPendentes as an empty JSON array.
        Assert.Equal(string.Empty, resultado.Campo("pendenciaId"));
        Assert.Single(ambiente.Requisicoes("CNF"));
        Assert.Empty(File.ReadAllText(ambiente.Pendentes));
        Assert.Equal("[]", File.ReadAllText(ambiente.VendasPendentes));
    }

    [Fact]
    public void VendaCreditoParceladaEnviaParcelas()
    {
        using var ambiente = Ambiente.Operando();

        ambiente.Executar("venda --valor 30000 --tipo credito --parcelas 3");

        // Assert.Single returns the text of the only CRT request, whose lines end in CRLF; the 3
        // installments appear zero-padded as 03.
        var crt = Assert.Single(ambiente.Requisicoes("CRT"));
        Assert.Contains("017-000 = 0\r\n", crt);
        Assert.Contains("018-000 = 03\r\n", crt);
    }

    [Theory]
    [InlineData("aprovar", "CNF")]
    [InlineData("negar", "NCN")]
    public void VendaPendenciadaEResolvidaDepois(string acao, string header)
    {
        using var ambiente = Ambiente.Operando();

        var venda = ambiente.Executar("venda --valor 1500 --pendenciar-confirmacao");
        var id = venda.Campo("pendenciaId");

        Assert.Contains($"\"Id\": \"{id}\"", File.ReadAllText(ambiente.VendasPendentes));
        // While the sale is pending neither CNF nor NCN has been sent.
        Assert.Empty(ambiente.Requisicoes(header));

        var resolucao = ambiente.Executar($"pendencia-venda --acao {acao} --id {id}");

        Assert.Equal(("aprovada", 0), (resolucao.Campo("status"), resolucao.Codigo));
        // Resolving sends exactly one request with the chosen header, carrying the pending id in
        // field 001-000, and clears both pending files.
        Assert.Contains($"001-000 = {id}\r\n", Assert.Single(ambiente.Requisicoes(header)));
        Assert.Equal("[]", File.ReadAllText(ambiente.VendasPendentes));
        Assert.Empty(File.ReadAllText(ambiente.Pendentes));
    }

    [Fact]
    public void PendenciaDesconhecidaOuSemConfiguracaoDaErro()
    {
        using var ambiente = Ambiente.Operando();

        // Id 999 was never created in this environment, so the lookup fails with exit code 3.
        var resultado = ambiente.Executar("pendencia-venda --acao aprovar --id 999");

        Assert.Equal(("erro", 3), (resultado.Campo("status"), resultado.Codigo));
        Assert.Equal("Pendencia nao encontrada.", resultado.Campo("mensagemOperador"));

        // With the configuration file deleted and EncerrarApi called, the same command must still
        // end as status erro with exit code 3.
        File.Delete(Path.Combine(ambiente.Dados, "simpletef-configuracao.json"));
        ambiente.EncerrarApi();
        var semConfiguracao = ambiente.Executar("pendencia-venda --acao aprovar --id 999");

        Assert.Equal(("erro", 3), (semConfiguracao.Campo("status"), semConfiguracao.Codigo));
    }

    [Fact]
    public void PixPagoEConfirmadoECancelado()
    {
        using var ambiente = Ambiente.Operando();

        var pix = ambiente.Executar("pix --valor 5000");
        var cancelamento = ambiente.Executar("cancelamento-pix --valor 5000 --documento D123 --data 17062026");

        Assert.Equal("aprovada", pix.Campo("status"));
        Assert.StartsWith("PIX|ID=", pix.Campo("codigoQrCode"));
        Assert.Equal(2, ambiente.Requisicoes("CNF").Count);
        Assert.Equal("aprovada", cancelamento.Campo("status"));
        // The cancellation's CARTDIGI request is the last one recorded and carries the --documento
        // value D123 in field 002-000.
        Assert.Contains("002-000 = D123\r\n", ambiente.Requisicoes("CARTDIGI").Last());
        Assert.Contains("701-000 = 1\r\n", ambiente.Requisicoes("CARTDIGI").Last());
    }

    [Theory]
    [InlineData("cancelamento --valor 1500 --nsu-sitef 777", true)]
    [InlineData("cancelamento --valor 1500", false)]
    public void CancelamentoEnviaNsuSomenteQuandoInformado(string argumentos, bool comNsu)
    {
        using var ambiente = Ambiente.Operando();

        var resultado = ambiente.Executar(argumentos);

        Assert.Equal("aprovada", resultado.Campo("status"));
        var cnc = Assert.Single(ambiente.Requisicoes("CNC"));
        Assert.Equal(comNsu, cnc.Contains("012-000 = 777\r\n"));
        // Checking the bare field name as well rules out 012-000 with any other value, and
        // requires the field to be absent when no NSU is given.
        Assert.Equal(comNsu, cnc.Contains("012-000"));
    }

    [Fact]
    public void ReimpressaoDevolveOUltimoComprovanteOuODoNsu()
    {
        using var ambiente = Ambiente.Operando();

        var primeira = ambiente.Executar("venda --valor 1500");
        var venda = ambiente.Executar("venda --valor 2500");
        var reimpressao = ambiente.Executar("reimpressao");
        var especifica = ambiente.Executar($"reimpressao --nsu-sitef {primeira.Campo("nsuSitef")}");

        Assert.Equal("aprovada", reimpressao.Campo("status"));
        // Without an NSU the reprint matches the most recent sale's receipt lines, while the NSU
        // of the first sale selects that older receipt.
        Assert.Equal(venda.Linhas, reimpressao.Linhas);
        Assert.Equal(primeira.Linhas, especifica.Linhas);
    }

    [Fact]
    public void VendaNaoSobrescrevePendenciasIlegiveis()
    {
        using var ambiente = Ambiente.Operando();
        ambiente.Executar("venda --valor 1500 --pendenciar-confirmacao");
        // Cutting the file to its first 60 characters leaves JSON that cannot be parsed.
        var truncado = File.ReadAllText(ambiente.VendasPendentes)[..60];
        File.WriteAllText(ambiente.VendasPendentes, truncado);

        var resultado = ambiente.Executar("venda --valor 2500");

        Assert.Equal(("erro", 3), (resultado.Campo("status"), resultado.Codigo));
        // The new sale fails, leaves the unreadable file unchanged, and sends no CRT of its own,
        // since the single CRT belongs to the earlier pending sale.
        Assert.Equal(truncado, File.ReadAllText(ambiente.VendasPendentes));
        Assert.Single(ambiente.Requisicoes("CRT"));
    }

    [Fact]
    public void VendaSemRespostaNoTempoDaErroEMantemPendencia()
    {
        using var ambiente = Ambiente.Operando(5000, ("TimeoutSegundos", 2));

        var resultado = ambiente.Executar("venda --valor 1500");

        Assert.Equal(("erro", 3), (resultado.Campo("status"), resultado.Codigo));
        // The error text names the 2-second limit set by TimeoutSegundos.
        Assert.Contains("nao respondeu ao CRT em 2 segundos", resultado.Campo("erro"));
        // The unanswered sale stays recorded as pending with an empty NSUSitef, since no response
        // supplied one.
        Assert.Contains("\"NSUSitef\": \"\"", File.ReadAllText(ambiente.VendasPendentes));
    }
}
