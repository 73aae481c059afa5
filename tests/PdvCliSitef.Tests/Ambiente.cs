/*
 * One test's environment: a private copy of the built CLI with its own appsettings.json, a
 * temporary home (per-user stores and fonts) and the folders of the real-mode stand-ins, which it
 * starts as processes and ends on Dispose. Tests run one at a time, since health looks for a
 * PDVSiTef process anywhere on the machine.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdvCliSitef.Tests;

/// <summary>
/// Holds the CLI's exit code, standard output and standard error. Campo turns a JSON boolean into
/// "True" or "False" through JsonElement.ToString, which is why the tests compare against those
/// strings, and it returns an empty string for a missing property.
/// </summary>
internal sealed record Resultado(int Codigo, string Saida, string Erros)
{
    /// <summary>
    /// Parses Saida again on every access, so Saida must hold exactly one JSON document or this
    /// throws.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Saida).RootElement;
    public string Campo(string nome) => Json.TryGetProperty(nome, out var v) ? v.ToString() : string.Empty;
    /// <summary>
    /// Throws when linhasCupom is absent, so use it only on results that carry receipt lines.
    /// </summary>
    public List<string> Linhas => Json.GetProperty("linhasCupom").EnumerateArray().Select(l => l.GetString()!).ToList();
}

internal sealed class Ambiente : IDisposable
{
    /// <summary>
    /// Both values come from AssemblyMetadata attributes on the test assembly, and Metadado throws
    /// when a key is missing.
    /// </summary>
    private static readonly string Raiz = Metadado("Raiz");
    private static readonly string Configuracao = Metadado("Configuracao");
    private readonly List<Process> _processos = [];
    private Process? _api;

    /// <summary>
    /// A new temporary folder per instance. Every other path hangs off it, so tests running one
    /// after another never share files.
    /// </summary>
    public string Pasta { get; } = Directory.CreateTempSubdirectory("pdvclisitef-").FullName;
    public string App => Path.Combine(Pasta, "app");
    public string Home => Path.Combine(Pasta, "home");
    /// <summary>
    /// Where tests read the CLI's per-user stores. IniciarCli sets HOME to Home and removes
    /// XDG_DATA_HOME so that those stores land in this folder.
    /// </summary>
    public string Dados => Path.Combine(Home, ".local", "share", "PdvCliSitef");
    public string CliSiTef => Path.Combine(Pasta, "clisitef");
    public string Ini => Path.Combine(CliSiTef, "CONFITLS.INI");
    public string Pendentes => Path.Combine(CliSiTef, "pendentes.txt");
    public string VendasPendentes => Path.Combine(Dados, "vendas-pendentes.json");
    public int PortaApi { get; } = PortaLivre();

    /// <summary>
    /// Real mode points the settings at this environment's IntPos folders, the SimpleTEF stand-in
    /// and DiretorioCliSiTef, where the C stand-ins are copied. Extras override any setting.
    /// </summary>
    private Ambiente(bool real, (string Chave, object Valor)[] extras)
    {
        var configuracao = real
            ? new Dictionary<string, object>
            {
                ["ModoHomologacao"] = false,
                ["IpSitef"] = "127.0.0.1",
                ["TimeoutSegundos"] = 10,
                ["DiretorioReq"] = Path.Combine(Pasta, "req"),
                ["DiretorioResp"] = Path.Combine(Pasta, "resp"),
                ["DiretorioCliSiTef"] = CliSiTef,
                ["UrlSimpleTef"] = $"http://127.0.0.1:{PortaApi}/api/SimpleTef",
            }
            : new Dictionary<string, object> { ["ModoHomologacao"] = true, ["AtrasoSimulacaoMs"] = 0 };
        foreach (var (chave, valor) in extras)
            configuracao[chave] = valor;

        // Only the parent of Dados is created, so a test can check that the CLI itself never
        // created Dados.
        Directory.CreateDirectory(Path.GetDirectoryName(Dados)!);
        Directory.CreateDirectory(CliSiTef);
        // Copies the whole CLI build output, subfolders included, into App. The appsettings.json
        // written below then affects only this copy and not the shared build.
        var saidaCli = Path.Combine(Raiz, "src", "PdvCliSitef.CLI", "bin", Configuracao, "net10.0");
        foreach (var arquivo in Directory.GetFiles(saidaCli, "*", SearchOption.AllDirectories))
        {
            var destino = Path.Combine(App, Path.GetRelativePath(saidaCli, arquivo));
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.Copy(arquivo, destino);
        }

        // Overwrites the copied appsettings.json, with every setting nested under
        // ConfiguracaoSitef.
        File.WriteAllText(Path.Combine(App, "appsettings.json"),
            JsonSerializer.Serialize(new Dictionary<string, object> { ["ConfiguracaoSitef"] = configuracao }));
        if (real)
        {
            foreach (var biblioteca in new[] { "CliSiTef32I.dll", "kernel32.dll" })
                File.Copy(Path.Combine(Raiz, "stubs", "clisitef", "bin", biblioteca), Path.Combine(CliSiTef, biblioteca));
        }
    }

    public static Ambiente Homologacao(params (string Chave, object Valor)[] extras) => new(false, extras);

    public static Ambiente Real(params (string Chave, object Valor)[] extras) => new(true, extras);

    /// <summary>Real mode, activated, with the PDVSiTef stand-in answering after atrasoMs.</summary>
    public static Ambiente Operando(int atrasoMs = 0, params (string Chave, object Valor)[] extras)
    {
        // Activation runs before PDVSiTef starts.
        var ambiente = Real(extras);
        ambiente.Ativar();
        ambiente.IniciarPdvSitef(atrasoMs);
        return ambiente;
    }

    /// <summary>Starts the SimpleTEF stand-in and activates the terminal through the CLI.</summary>
    public void Ativar()
    {
        IniciarApi();
        var ativacao = Executar("ativacao --serial-number SN123 --activation-code-stdin", "CODIGO-1");
        Assert.Equal(0, ativacao.Codigo);
    }

    public void IniciarApi()
        => _api = Iniciar(Path.Combine("SimpleTefApi", "SimpleTefApi"), $"{PortaApi} SN123 12345678000199 LOJA-TESTE 000001 00000001");

    /// <summary>
    /// Requires a previous IniciarApi call. Dispose skips the ended process because HasExited is
    /// then true.
    /// </summary>
    public void EncerrarApi() => Encerrar(_api!);

    public Process IniciarPdvSitef(int atrasoMs = 0)
        => Iniciar(Path.Combine("PDVSiTef", "PDVSiTef"), $"{Path.Combine(Pasta, "req")} {Path.Combine(Pasta, "resp")} {CliSiTef} {atrasoMs}");

    public static void Encerrar(Process processo)
    {
        processo.Kill(entireProcessTree: true);
        processo.WaitForExit();
    }

    /// <summary>The requests the PDVSiTef stand-in logged with that header, oldest first.</summary>
    public List<string> Requisicoes(string header)
        => File.ReadAllText(Path.Combine(CliSiTef, "PDVSiTef.log"))
            .Split("999-999 = 0")
            .Where(r => r.Contains($"000-000 = {header}\r\n"))
            .ToList();

    public Process IniciarCli(string argumentos)
    {
        var inicio = new ProcessStartInfo(Path.Combine(App, "PdvCliSitef"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Arguments are split on single spaces, so no single argument can contain a space.
        foreach (var arg in argumentos.Split(' '))
            inicio.ArgumentList.Add(arg);
        inicio.Environment["HOME"] = Home;
        inicio.Environment["LD_LIBRARY_PATH"] = CliSiTef;
        inicio.Environment.Remove("XDG_DATA_HOME");
        return Process.Start(inicio)!;
    }

    public Resultado Executar(string argumentos, string? stdin = null)
    {
        using var processo = IniciarCli(argumentos);
        if (stdin is not null)
            processo.StandardInput.WriteLine(stdin);
        // Stdin is closed even when no text is given, so a CLI that reads stdin sees end of input
        // instead of waiting.
        processo.StandardInput.Close();
        // Standard error is drained in the background while standard output is read, so a full
        // pipe cannot block the child process.
        var erros = processo.StandardError.ReadToEndAsync();
        var saida = processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        return new Resultado(processo.ExitCode, saida, erros.Result);
    }

    public void Dispose()
    {
        foreach (var processo in _processos.Where(p => !p.HasExited))
            Encerrar(processo);
        Directory.Delete(Pasta, recursive: true);
    }

    /// <summary>Returns once the stand-in prints its first line, which it does when it is ready.</summary>
    private Process Iniciar(string stub, string argumentos)
    {
        // For example, "PDVSiTef/PDVSiTef" resolves to
        // Raiz/stubs/PDVSiTef/bin/<Configuracao>/net10.0/PDVSiTef.
        var processo = Process.Start(new ProcessStartInfo(Path.Combine(Raiz, "stubs", Path.GetDirectoryName(stub)!, "bin", Configuracao, "net10.0", Path.GetFileName(stub)), argumentos)
        {
            RedirectStandardOutput = true,
        })!;
        _processos.Add(processo);
        processo.StandardOutput.ReadLine();
        return processo;
    }

    private static int PortaLivre()
    {
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        var porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
        ouvinte.Stop();
        return porta;
    }

    private static string Metadado(string chave)
        => typeof(Ambiente).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == chave).Value!;
}
