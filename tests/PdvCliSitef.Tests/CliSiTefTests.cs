/*
 * pendencia-venda through CliSiTef32I.dll and consultar-pendencias, in real mode after
 * activation, with the PDVSiTef stand-in and the C stand-ins of CliSiTef32I.dll and kernel32.dll.
 */
namespace PdvCliSitef.Tests;

public class CliSiTefTests
{
    /// <summary>A sale whose answer never came in time: its record has no NSU.</summary>
    private static string VendaInterrompida(Ambiente ambiente)
    {
        var venda = ambiente.Executar("venda --valor 1500");
        Assert.Equal("erro", venda.Campo("status"));
        Assert.Single(File.ReadAllLines(ambiente.Pendentes));
        // The coupon is the 14 characters after "002-000 = " in the only logged CRT request.
        // Single fails if there is not exactly one.
        var cupom = Assert.Single(ambiente.Requisicoes("CRT")).Split("002-000 = ")[1][..14];
        return cupom;
    }

    [Fact]
    public void PendenciaSemNsuEFinalizadaPelaCliSiTef()
    {
        using var ambiente = Ambiente.Operando(5000, ("TimeoutSegundos", 2));
        var cupom = VendaInterrompida(ambiente);
        // Takes the first 8 characters after "Id": " in the indented JSON store, which is the
        // pending sale's id.
        var id = File.ReadAllText(ambiente.VendasPendentes).Split("\"Id\": \"")[1][..8];

        var resultado = ambiente.Executar($"pendencia-venda --acao negar --id {id}");

        Assert.Equal(("aprovada", 0), (resultado.Campo("status"), resultado.Codigo));
        // The CLI writes the pending counts from before and after the call to standard error, and
        // negar must bring them from 1 to 0.
        Assert.Contains("(pendentes antes=1, depois=0)", resultado.Erros);
        Assert.Equal("[]", File.ReadAllText(ambiente.VendasPendentes));
        // The denied sale must leave both the app's store and the terminal's list.
        Assert.DoesNotContain(cupom, File.ReadAllText(ambiente.Pendentes));
    }

    [Fact]
    public void PendenciaQueOTerminalNaoTemEMantida()
    {
        using var ambiente = Ambiente.Operando(5000, ("TimeoutSegundos", 2));
        VendaInterrompida(ambiente);
        File.WriteAllText(ambiente.Pendentes, string.Empty);
        var registro = File.ReadAllText(ambiente.VendasPendentes);
        var id = registro.Split("\"Id\": \"")[1][..8];

        var resultado = ambiente.Executar($"pendencia-venda --acao aprovar --id {id}");

        Assert.Equal(("erro", 3), (resultado.Campo("status"), resultado.Codigo));
        Assert.StartsWith("O terminal nao encontrou pendencia", resultado.Campo("erro"));
        Assert.Equal(registro, File.ReadAllText(ambiente.VendasPendentes));
    }

    [Fact]
    public void PendenciaInformadaPelaLinhaDeComando()
    {
        using var ambiente = Ambiente.Operando();
        File.WriteAllText(ambiente.Pendentes, "20261217;CUPOM-42\n20261217;CUPOM-43\n");

        var resultado = ambiente.Executar(
            "pendencia-venda --acao aprovar --id X1 --cupom-fiscal CUPOM-42 --data-fiscal 20261217 --hora-fiscal 101500");

        Assert.Equal(("aprovada", 0), (resultado.Campo("status"), resultado.Codigo));
        // Only CUPOM-42 is removed, and the remaining line keeps its line ending.
        Assert.Equal("20261217;CUPOM-43\n", File.ReadAllText(ambiente.Pendentes));
    }

    [Fact]
    public void ConsultaListaUmaLinhaPorPendenciaComIpDaLinhaDeComando()
    {
        // IpSitef is blanked through the extras, so consultar-pendencias fails without --ip-sitef
        // and succeeds with it.
        using var ambiente = Ambiente.Operando(0, ("IpSitef", ""));
        File.WriteAllText(ambiente.Pendentes, "20261217;CUPOM-42\n20261217;CUPOM-43\n");

        var semIp = ambiente.Executar("consultar-pendencias");
        var comIp = ambiente.Executar("consultar-pendencias --ip-sitef 127.0.0.1");

        Assert.Equal(("erro", 3), (semIp.Campo("status"), semIp.Codigo));
        Assert.StartsWith("IpSitef nao configurado", semIp.Campo("erro"));
        Assert.Equal(("aprovada", 0), (comIp.Campo("status"), comIp.Codigo));
        // One receipt line per pending entry, in list order.
        Assert.Equal(2, comIp.Linhas.Count);
        Assert.EndsWith("Valor=Pendente data=20261217 cupom=CUPOM-43", comIp.Linhas[1]);
    }
}
