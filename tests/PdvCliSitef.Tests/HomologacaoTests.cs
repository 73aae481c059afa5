/*
 * Every CLI command in homologation mode (SimuladorCliSitefService), through the built CLI with
 * its own settings and a temporary home.
 */
using System.Runtime.InteropServices;
using PdfSharp.Pdf.IO;

namespace PdvCliSitef.Tests;

/// <summary>
/// Runs each CLI command in homologation mode through Ambiente, which prepares a temporary
/// environment, starts the built CLI with the given arguments and returns a Resultado holding the
/// exit code, standard output, standard error and JSON fields read by Campo. Every test opens its
/// own Ambiente in a using block, so no state carries over between tests or theory rows. The
/// table-driven theory pairs each command with its exit code, status and an output fragment. The
/// facts cover receipt lines, the --output file, the saved PDF receipt, help and argument errors,
/// and cancelling a running sale with a signal.
/// </summary>
public class HomologacaoTests
{
    /// <summary>
    /// kill from libc sends a POSIX signal to a process id; it is used only to deliver SIGINT (2)
    /// to the running CLI, so that test needs a Unix-like host.
    /// </summary>
    [DllImport("libc", EntryPoint = "kill")]
    private static extern int EnviarSinal(int pid, int sinal);

    [Theory]
    [InlineData("venda --valor 1500", "aprovada", 0, "DEBITO")]
    [InlineData("venda --valor 30000 --tipo credito --parcelas 3", "aprovada", 0, "PARCELAS: 03")]
    [InlineData("venda --valor 1551", "negada", 1, "negada pelo simulador")]
    [InlineData("venda --valor 1552", "erro", 3, "\"erro\": \"HMG: falha simulada")]
    [InlineData("pix --valor 5000", "aprovada", 0, "\"codigoQrCode\": \"PIX-HMG|")]
    [InlineData("cancelamento --valor 1500", "aprovada", 0, "CANCELAMENTO")]
    [InlineData("cancelamento --valor 1500 --nsu-sitef 123456", "aprovada", 0, "CANCELAMENTO")]
    [InlineData("cancelamento-pix --valor 5000 --documento 123456 --data 17062026", "aprovada", 0, "PIX")]
    [InlineData("reimpressao", "aprovada", 0, "REIMPRESSAO")]
    [InlineData("reimpressao --nsu-sitef 123456", "aprovada", 0, "REIMPRESSAO")]
    [InlineData("pendencia-venda --acao aprovar --id 123", "aprovada", 0, "HMG: confirmação de pendência simulada.")]
    [InlineData("consultar-pendencias", "aprovada", 0, "HMG: não há pendências reais no simulador.")]
    [InlineData("ativacao --serial-number SN123", "aprovada", 0, "Ambiente de homologação ativo.")]
    [InlineData("desativacao", "aprovada", 0, "nenhuma instalação real foi desvinculada")]
    [InlineData("health", "aprovada", 0, "\"pdvSitefAberto\": true")]
    public void ComandoRespondePeloSimulador(string argumentos, string status, int codigo, string trecho)
    {
        // In the table approved pairs with exit code 0, denied with 1 and error with 3.
        using var ambiente = Ambiente.Homologacao();

        var resultado = ambiente.Executar(argumentos);

        Assert.Equal(codigo, resultado.Codigo);
        Assert.Equal(status, resultado.Campo("status"));
        Assert.Contains(trecho, resultado.Saida);
    }

    [Fact]
    public void VendaAprovadaTrazNsuECupomDoSimulador()
    {
        using var ambiente = Ambiente.Homologacao();

        var resultado = ambiente.Executar("venda --valor 1500");

        // The receipt line is rebuilt from the nsuSitef and nsuHost JSON fields, so receipt text
        // and fields must agree; the value 1500 is printed as R$ 15,00, so --valor is in cents.
        Assert.Contains($"NSU SITEF: {resultado.Campo("nsuSitef")}  NSU HOST: {resultado.Campo("nsuHost")}", resultado.Linhas);
        Assert.Contains("VALOR: R$ 15,00", resultado.Linhas);
    }

    [Fact]
    public void OutputGravaOMesmoJson()
    {
        using var ambiente = Ambiente.Homologacao();
        // The saida subfolder is not created beforehand, so the command itself has to create it
        // when writing --output.
        var arquivo = Path.Combine(ambiente.Pasta, "saida", "r.json");

        var resultado = ambiente.Executar($"venda --valor 1500 --output {arquivo}");

        // Only stdout is trimmed, so the file must equal the printed JSON without its surrounding
        // whitespace.
        Assert.Equal(resultado.Saida.Trim(), File.ReadAllText(arquivo));
    }

    [Fact]
    public void VendaAprovadaSalvaComprovantePdfLegivel()
    {
        // The receipt folder is a fresh unique temporary path outside the environment and is
        // deleted explicitly at the end, which is reached only when the asserts pass.
        var comprovantes = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var ambiente = Ambiente.Homologacao(("SalvarComprovantesAutomaticamente", true), ("DiretorioComprovantes", comprovantes));
        Directory.CreateDirectory(Path.Combine(ambiente.Home, ".fonts"));
        // A font file named consola.ttf is placed under the temporary home's .fonts folder before
        // the CLI renders the PDF.
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf", Path.Combine(ambiente.Home, ".fonts", "consola.ttf"));

        var caminho = ambiente.Executar("venda --valor 1500").Campo("caminhoPdfComprovante");

        // The path must lie inside the configured folder, and PdfSharp must open it in Import mode
        // as a one-page document.
        Assert.StartsWith(comprovantes, caminho);
        using (var pdf = PdfReader.Open(caminho, PdfDocumentOpenMode.Import))
            Assert.Equal(1, pdf.PageCount);
        Directory.Delete(comprovantes, recursive: true);
    }

    [Fact]
    public void AjudaSaiComZeroEErroDeArgumentoNaoEscreveJson()
    {
        using var ambiente = Ambiente.Homologacao();

        var ajuda = ambiente.Executar("--help");
        // A zero value is reported the same way as a missing --valor.
        var erro = ambiente.Executar("venda --valor 0");

        Assert.Equal(0, ajuda.Codigo);
        Assert.Contains("Uso: PdvCliSitef.exe <comando> [opções]", ajuda.Saida);
        Assert.Equal(3, erro.Codigo);
        // Argument errors write only to stderr and exit with 3, leaving stdout empty.
        Assert.Empty(erro.Saida);
        Assert.Contains("--valor é obrigatório", erro.Erros);
    }

    [Fact]
    public void CtrlCDuranteAVendaTerminaCancelada()
    {
        // The 30000 ms simulated delay keeps the sale waiting long enough for the signal to arrive
        // mid-transaction.
        using var ambiente = Ambiente.Homologacao(("AtrasoSimulacaoMs", 30000));
        using var cli = ambiente.IniciarCli("venda --valor 1500");
        cli.StandardInput.Close();
        // Reads stderr until the waiting line so the signal lands after the sale has started;
        // ReadLine returning null at end of stream also ends the loop.
        while (cli.StandardError.ReadLine() is { } linha && !linha.StartsWith("Aguardando terminal"))
        {
        }

        // Signal 2 is SIGINT, what Ctrl+C sends; stdout is read to the end before WaitForExit so
        // the child cannot block on a full pipe.
        EnviarSinal(cli.Id, 2);
        var saida = cli.StandardOutput.ReadToEnd();
        cli.WaitForExit();

        Assert.Equal(2, cli.ExitCode);
        // The Resultado is built by hand with empty stderr only to reuse Campo on the JSON printed
        // after cancellation, which must pair exit code 2 with status cancelada.
        Assert.Equal("cancelada", new Resultado(cli.ExitCode, saida, string.Empty).Campo("status"));
    }
}
