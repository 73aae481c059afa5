/*
 * Activation, deactivation and health in real mode, through the built CLI, the SimpleTEF API
 * stand-in and the PDVSiTef stand-in.
 */
namespace PdvCliSitef.Tests;

public class AtivacaoTests
{
    /// <summary>
    /// An unrelated INI section written before activation, so the test can check that activation
    /// and deactivation keep it intact.
    /// </summary>
    private const string OutraSecao = "[Geral]\r\nPorta=4096\r\n";

    [Fact]
    public void SemAtivacaoHealthEVendaRespondemInativo()
    {
        using var ambiente = Ambiente.Real();

        // Without activation, both a health check and a sale must exit with code 3 and report
        // ativo and tokenAtivo as False.
        foreach (var argumentos in new[] { "health", "venda --valor 1500" })
        {
            var resultado = ambiente.Executar(argumentos);
            Assert.Equal(3, resultado.Codigo);
            Assert.Equal("erro", resultado.Campo("status"));
            Assert.Equal("False", resultado.Campo("ativo"));
            Assert.Equal("False", resultado.Campo("tokenAtivo"));
        }

        // No req folder exists, so the sale never got as far as writing an IntPos request.
        Assert.False(Directory.Exists(Path.Combine(ambiente.Pasta, "req")));
    }

    [Fact]
    public void AtivacaoSincronizacaoHealthEDesativacao()
    {
        using var ambiente = Ambiente.Real();
        File.WriteAllText(ambiente.Ini, OutraSecao);
        ambiente.IniciarApi();

        var ativacao = ambiente.Executar("ativacao --serial-number SN123 --activation-code-stdin", "CODIGO-1");

        Assert.Equal("aprovada", ativacao.Campo("status"));
        // Activation appends a [ConfiguracaoTLS] section holding TokenRegistro after the existing
        // content.
        Assert.StartsWith(OutraSecao + "[ConfiguracaoTLS]\r\nTokenRegistro=", File.ReadAllText(ambiente.Ini));
        Assert.Contains("\"ApiToken\":\"", File.ReadAllText(Path.Combine(ambiente.Dados, "simpletef-credencial.json")));
        var cache = Path.Combine(ambiente.Dados, "simpletef-configuracao.json");
        Assert.Contains("\"SerialNumber\":\"SN123\"", File.ReadAllText(cache));
        var primeiraSincronizacao = File.ReadAllText(cache);

        // Runs activation again without an activation code, and the test expects a resync that
        // rewrites the configuration cache.
        var novamente = ambiente.Executar("ativacao --serial-number SN123");

        Assert.Equal("aprovada", novamente.Campo("status"));
        Assert.Contains("Configuracao sincronizada", novamente.Campo("mensagemOperador"));
        Assert.NotEqual(primeiraSincronizacao, File.ReadAllText(cache));

        var semPdvSitef = ambiente.Executar("health");
        // The token is active, but with no PDVSiTef process running, health reports pdvSitefAberto
        // False and exits with 3.
        Assert.Equal(("True", "False", 3), (semPdvSitef.Campo("tokenAtivo"), semPdvSitef.Campo("pdvSitefAberto"), semPdvSitef.Codigo));
        ambiente.IniciarPdvSitef();
        var ativo = ambiente.Executar("health");
        Assert.Equal(("aprovada", 0), (ativo.Campo("status"), ativo.Codigo));

        var desativacao = ambiente.Executar("desativacao");

        Assert.Equal("aprovada", desativacao.Campo("status"));
        // Deactivation keeps the section header but drops TokenRegistro, and it empties the data
        // folder of both stores.
        Assert.Equal(OutraSecao + "[ConfiguracaoTLS]\r\n", File.ReadAllText(ambiente.Ini));
        Assert.Empty(Directory.GetFiles(ambiente.Dados));
        Assert.Equal("False", ambiente.Executar("health").Campo("tokenAtivo"));
    }

    [Fact]
    public void AtivacaoComLinhaEmBrancoNaoGravaNada()
    {
        using var ambiente = Ambiente.Real();
        ambiente.IniciarApi();

        // A whitespace-only code must fail without writing the INI file or creating the data
        // folder.
        var resultado = ambiente.Executar("ativacao --serial-number SN123 --activation-code-stdin", "   ");

        Assert.Equal(("erro", 3), (resultado.Campo("status"), resultado.Codigo));
        Assert.False(File.Exists(ambiente.Ini));
        Assert.False(Directory.Exists(ambiente.Dados));
    }

    [Fact]
    public void DesativacaoComApiForaDoArPreservaDadosLocais()
    {
        using var ambiente = Ambiente.Real();
        ambiente.Ativar();
        var ini = File.ReadAllText(ambiente.Ini);
        ambiente.EncerrarApi();

        var resultado = ambiente.Executar("desativacao");

        Assert.Equal(("erro", 3), (resultado.Campo("status"), resultado.Codigo));
        Assert.Equal(ini, File.ReadAllText(ambiente.Ini));
        Assert.Equal(2, Directory.GetFiles(ambiente.Dados).Length);
    }
}
