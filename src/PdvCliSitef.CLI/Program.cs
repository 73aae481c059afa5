/*
 * Parses the command line, builds the dependency container from appsettings.json, runs one
 * payment-terminal command and prints its ResultadoCli as JSON on standard output. The process
 * exit code is the CodigoSaida carried by that result. Progress messages and log output go to
 * standard error, so standard output carries only the JSON. Every command except activation,
 * deactivation and health must first pass an activation check. Each Executar method turns
 * exceptions and Ctrl+C into an error result instead of letting them escape. Approved card sales
 * are recorded in VendaPendenteStore before the CNF is sent, and ResolverPendenciaVendaAsync later
 * confirms or rejects whatever is still stored.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Application.Services;
using PdvCliSitef.CLI.Cli;
using PdvCliSitef.Domain.Entities;
using PdvCliSitef.Infrastructure.CliSiTef;
using PdvCliSitef.Infrastructure.Configuration;
using PdvCliSitef.Infrastructure.IntPos;
using Application = PdvCliSitef.Application;
using Domain = PdvCliSitef.Domain;

internal static class Program
{
    /// <summary>
    /// The exit code is 0 for help alone and 3 for argument errors. Otherwise it is whatever
    /// CodigoSaida the chosen command's result carries.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // This is set before anything is written, so the accented text in messages and in the JSON
        // comes out as UTF-8.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var (cliArgs, erroParse) = CliArgs.Parse(args);
        // Help wins over a parse error. The help text is printed either way, but the exit code is
        // 3 when parsing also failed, so a calling script can still detect bad arguments.
        if (cliArgs.Comando == CliComando.Ajuda) { Console.WriteLine(CliArgs.Ajuda); return erroParse == null ? CodigosSaida.Aprovada : CodigosSaida.Erro; }
        // A parse error writes no JSON at all; only the message and a usage hint go to standard
        // error.
        if (erroParse != null) { await Console.Error.WriteLineAsync("Erro: " + erroParse); await Console.Error.WriteLineAsync("Use: PdvCliSitef.exe --help"); return CodigosSaida.Erro; }
        // appsettings.json is optional. When it is absent, ConfiguracaoSitef keeps its default
        // property values, and those decide between the simulator and the real service below.
        var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: true).Build();
        var services = new ServiceCollection();
        // LogToStandardErrorThreshold at Trace sends every console log entry to standard error,
        // keeping standard output for the JSON. Only Warning and above are logged.
        services.AddLogging(b => b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(LogLevel.Warning));
        var configuracao = new ConfiguracaoSitef();
        // The configuration is bound once and this same instance is registered as a singleton.
        // Later, the --ip handling writes IpSitef into it, and every service sharing it sees the
        // change.
        configuration.GetSection("ConfiguracaoSitef").Bind(configuracao);
        services.AddSingleton(configuracao);
        // ModoHomologacao selects the simulator in place of the real CliSitefService for every
        // command in this run.
        if (configuracao.ModoHomologacao) { services.AddSingleton<ICliSitefService, SimuladorCliSitefService>(); }
        else { services.AddSingleton<ICliSitefService, CliSitefService>(); }
        services.AddSingleton<IVendaService, VendaService>();
        services.AddSingleton<IPixService, PixService>();
        services.AddSingleton<ICancelamentoService, CancelamentoService>();
        services.AddSingleton<IReimpressaoService, ReimpressaoService>();
        // One shared HttpClient with a 30-second timeout serves every registered service that
        // takes an HttpClient.
        services.AddSingleton(new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        services.AddSingleton<SimpleTefDeviceCredentialStore>();
        services.AddSingleton<SimpleTefClient>();
        services.AddSingleton<SimpleTefConfigurationCacheStore>();
        services.AddSingleton<SimpleTefConfigurationSynchronizer>();
        // The interface is registered through a factory that returns the concrete registration.
        // This way both the interface and the class resolve to the same singleton, not to two
        // separate instances.
        services.AddSingleton<IConfiguracaoTerminalSincronizador>(sp => sp.GetRequiredService<SimpleTefConfigurationSynchronizer>());
        services.AddSingleton<AtivacaoTerminalConfigurador>();
        services.AddSingleton<TerminalHealthChecker>();
        // VendaPendenteStore is registered only outside ModoHomologacao. Every path that resolves
        // it returns early in that mode, because GetRequiredService would throw for an
        // unregistered type.
        if (!configuracao.ModoHomologacao) { services.AddSingleton<VendaPendenteStore>(); }
        services.AddSingleton<CliSiTefFinalizacaoService>();
        using var provider = services.BuildServiceProvider();
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel to true keeps the process alive on Ctrl+C. Only the token is cancelled,
        // so the running command reports a cancelled result and its JSON is still printed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        // A non-null result from the activation check replaces the command; otherwise the switch
        // awaits the matching handler. Health runs synchronously, and ConsultarPendencias receives
        // no token. An unmatched command throws before any JSON is written.
        var resultado = VerificarAtivacaoTerminal(cliArgs.Comando, provider) ?? (cliArgs.Comando switch { CliComando.Venda => await ExecutarVendaAsync(cliArgs, provider, cts.Token), CliComando.Pix => await ExecutarPixAsync(cliArgs, provider, cts.Token), CliComando.Cancelamento => await ExecutarCancelamentoAsync(cliArgs, provider, cts.Token), CliComando.CancelamentoPix => await ExecutarCancelamentoPixAsync(cliArgs, provider, cts.Token), CliComando.Reimpressao => await ExecutarReimpressaoAsync(cliArgs, provider, cts.Token), CliComando.PendenciaVenda => await ResolverPendenciaVendaAsync(cliArgs, provider, cts.Token), CliComando.ConsultarPendencias => await ConsultarPendenciasAsync(cliArgs, provider), CliComando.Ativacao => await ExecutarAtivacaoAsync(cliArgs, provider, cts.Token), CliComando.Desativacao => await ExecutarDesativacaoAsync(provider, cts.Token), CliComando.Health => ObterHealth(provider), _ => throw new InvalidOperationException($"Comando não tratado: {cliArgs.Comando}") });
        // Output uses camelCase names, indented layout, and leaves out null properties, so a
        // cleared pendenciaId does not appear. The relaxed encoder keeps accented characters
        // literal instead of writing escape sequences.
        var opcoes = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        var json = JsonSerializer.Serialize(resultado, opcoes);
        Console.WriteLine(json);
        // The JSON is printed first and then optionally copied to --output. A bare file name has
        // no directory part and skips CreateDirectory. Any write failure becomes a warning on
        // standard error and does not change the exit code.
        if (cliArgs.ArquivoOutput != null) { try { var dir = Path.GetDirectoryName(cliArgs.ArquivoOutput); if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); } await File.WriteAllTextAsync(cliArgs.ArquivoOutput, json); await Console.Error.WriteLineAsync("Resultado gravado em: " + cliArgs.ArquivoOutput); } catch (Exception exArquivo) { await Console.Error.WriteLineAsync("Aviso: não foi possível gravar --output: " + exArquivo.Message); } }
        return resultado.CodigoSaida;
    }

    /// <summary>
    /// Returns null to let the command run. Outside ModoHomologacao, commands other than
    /// activation, deactivation and health are blocked while the terminal is not active, and the
    /// health result is returned in their place. A failure of the check itself yields exit code 3.
    /// </summary>
    internal static ResultadoCli? VerificarAtivacaoTerminal(CliComando comando, IServiceProvider provider)
    {
        if (provider.GetRequiredService<ConfiguracaoSitef>().ModoHomologacao) return null;
        if (comando is CliComando.Ativacao or CliComando.Desativacao or CliComando.Health) return null;
        try { var status = provider.GetRequiredService<TerminalHealthChecker>().ObterStatus(); return status.Ativo ? null : ResultadoCli.DeHealth(status); }
        catch (Exception ex) { return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = 0, MensagemOperador = "Não foi possível verificar a ativação do terminal.", Erro = ex.Message }; }
    }

    /// <summary>
    /// Runs a card sale with ManterPendenciaSeInterrompida set on the request. Cancellation maps to
    /// status Erro and any other exception from the sale call maps to ErroProcessamento, so the
    /// caller always receives a result to serialize.
    /// </summary>
    internal static async Task<ResultadoCli> ExecutarVendaAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        var vendaService = provider.GetRequiredService<IVendaService>();
        await Console.Error.WriteLineAsync($"Iniciando pagamento — R$ {args.ValorCentavos / 100m:F2}...");
        Application.Models.ResultadoVenda resultado;
        try
        {
            await Console.Error.WriteLineAsync("Aguardando terminal...");
            resultado = await vendaService.RealizarVendaAsync(new Application.Models.SolicitacaoVenda
            {
                ValorCentavos = args.ValorCentavos,
                TipoPagamento = args.TipoPagamento,
                NumeroParcelas = args.NumeroParcelas,
                ManterPendenciaSeInterrompida = true
            }, ct);
            await Console.Error.WriteLineAsync($"Concluído: {resultado.Status} — {resultado.MensagemOperador}");
        }
        catch (OperationCanceledException)
        {
            await Console.Error.WriteLineAsync("Operação cancelada pelo usuário.");
            resultado = new Application.Models.ResultadoVenda { Status = Domain.Enums.StatusTransacao.Erro, MensagemOperador = "Operação cancelada.", Erro = "Interrompido via Ctrl+C." };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            resultado = new Application.Models.ResultadoVenda { Status = Domain.Enums.StatusTransacao.ErroProcessamento, MensagemOperador = "Erro de comunicação com o TEF.", Erro = ex.Message };
        }

        // pendenciaId stays null unless an approved sale is left unconfirmed. Only in that case
        // does it reach the JSON output.
        string? pendenciaId = null;
        if (resultado.Status == Domain.Enums.StatusTransacao.Aprovada)
        {
            // In ModoHomologacao an approved sale is returned as is, with no pending record and no
            // CNF.
            if (provider.GetRequiredService<ConfiguracaoSitef>().ModoHomologacao) { return ResultadoCli.De(resultado, args.ValorCentavos); }
            var pendenciaStore = provider.GetRequiredService<VendaPendenteStore>();
            // The sale is stored before the CNF is attempted. If the CNF fails or the process
            // stops, the identification, cupom, NSUs, finalization code and receipt lines survive
            // for a later confirm or reject. Null fields are stored as empty strings, except
            // NomeProduto and NSUHost, which ObterCamposIntPosFaltantes checks later.
            pendenciaId = GerarIdPendencia(resultado, args.ValorCentavos);
            pendenciaStore.Adicionar(new Application.Models.VendaPendenteConfirmacao
            {
                Id = pendenciaId,
                ValorCentavos = args.ValorCentavos,
                Identificacao = resultado.Identificacao ?? string.Empty,
                CupomFiscal = resultado.CupomFiscal ?? string.Empty,
                NomeProduto = resultado.NomeProduto,
                NSUSitef = resultado.NSUSitef ?? string.Empty,
                NSUHost = resultado.NSUHost,
                CodigoFinalizacao = resultado.CodigoFinalizacao ?? string.Empty,
                MensagemOperador = resultado.MensagemOperador,
                LinhasCupom = resultado.LinhasCupomEstabelecimento
            });
            await Console.Error.WriteLineAsync($"Venda pendente de confirmacao gravada: {pendenciaId}");
            if (!string.IsNullOrWhiteSpace(resultado.CaminhoPdfComprovante))
            {
                await Console.Error.WriteLineAsync($"Comprovante PDF salvo em: {resultado.CaminhoPdfComprovante}");
            }
            // With PendenciarConfirmacao the CNF is skipped, and the caller gets pendenciaId to
            // resolve later through the pending-sale command. Otherwise a successful CNF removes
            // the record and clears the id. A failed CNF only warns, leaving both the record and
            // the id in the output.
            if (!args.PendenciarConfirmacao)
            {
                try
                {
                    await Console.Error.WriteLineAsync("Enviando confirmação (CNF)...");
                    await vendaService.ConfirmarImpressaoAsync(true, ct);
                    pendenciaStore.Remover(pendenciaId);
                    pendenciaId = null;
                }
                catch (Exception exCnf)
                {
                    await Console.Error.WriteLineAsync($"Aviso: falha ao enviar CNF — {exCnf.Message}");
                }
            }
        }

        return ResultadoCli.De(resultado, args.ValorCentavos, pendenciaId);
    }

    /// <summary>
    /// Picks the pending-sale key: Identificacao first, then NSUSitef, otherwise local time to the
    /// millisecond joined to the amount. For example, a 2500-cent sale with neither field gets an
    /// id ending in "-2500".
    /// </summary>
    internal static string GerarIdPendencia(Application.Models.ResultadoVenda resultado, long valorCentavos)
    {
        if (!string.IsNullOrWhiteSpace(resultado.Identificacao)) return resultado.Identificacao;
        if (!string.IsNullOrWhiteSpace(resultado.NSUSitef)) return resultado.NSUSitef;
        return $"{DateTime.Now:yyyyMMddHHmmssfff}-{valorCentavos}";
    }

    /// <summary>
    /// Sends header CNF when approving and NCN otherwise for a pending sale. The sale comes from
    /// VendaPendenteStore by id, or failing that from values given on the command line. With every
    /// IntPos field present, the header goes through ICliSitefService; with any missing,
    /// CliSiTefFinalizacaoService is tried instead. The record is removed only after success.
    /// </summary>
    internal static async Task<ResultadoCli> ResolverPendenciaVendaAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        var config = provider.GetRequiredService<ConfiguracaoSitef>();
        if (config.ModoHomologacao) { return new ResultadoCli { Status = "aprovada", CodigoSaida = CodigosSaida.Aprovada, ValorCentavos = args.ValorCentavos, MensagemOperador = "HMG: confirmação de pendência simulada." }; }
        // The terminal configuration is made valid before any terminal traffic on either path. A
        // failure, Ctrl+C included, is returned as an error result with exit code 3.
        try { await provider.GetRequiredService<IConfiguracaoTerminalSincronizador>().GarantirConfiguracaoValidaAsync(ct); }
        catch (Exception ex) { await Console.Error.WriteLineAsync("Erro ao obter configuracao do terminal: " + ex.Message); return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = 0, MensagemOperador = "Nao foi possivel atualizar a configuracao do terminal.", Erro = ex.Message }; }
        var store = provider.GetRequiredService<VendaPendenteStore>();
        var clisitef = provider.GetRequiredService<ICliSitefService>();
        // A missing --id becomes an empty string. That string is used for the lookup, for the new
        // record's Id and in the messages.
        var id = args.IdPendencia ?? string.Empty;
        // A stored record takes precedence. Command-line values are used only when the id is not
        // in the store, and their absence yields null.
        var pendencia = store.Obter(id) ?? CriarPendenciaInformada(args, id);
        if (pendencia == null) return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = 0, MensagemOperador = "Pendencia nao encontrada.", Erro = $"Nao existe venda pendente com id {id}." };
        // Only the exact value "aprovar" approves. Any other action, including none, sends NCN.
        var aprovar = args.AcaoPendencia == "aprovar";
        var header = aprovar ? "CNF" : "NCN";
        var camposFaltantes = ObterCamposIntPosFaltantes(pendencia).ToList();
        if (camposFaltantes.Count > 0)
        {
            await Console.Error.WriteLineAsync("Pendencia sem resposta IntPos completa; tentando finalizar pela CliSiTef DLL...");
            try
            {
                // The override is written into the shared ConfiguracaoSitef before the finalizer
                // is resolved and called, and it stays in place for the rest of the process.
                if (!string.IsNullOrWhiteSpace(args.IpSitef))
                {
                    config.IpSitef = args.IpSitef;
                }

                var finalizador = provider.GetRequiredService<CliSiTefFinalizacaoService>();
                var resultadoFinalizacao = finalizador.Finalizar(pendencia, aprovar);
                await Console.Error.WriteLineAsync($"Finalizacao CliSiTef: {resultadoFinalizacao.Detalhe} " +
                    $"(pendentes antes={resultadoFinalizacao.PendentesAntes}, depois={resultadoFinalizacao.PendentesDepois})");
                // When the finalizer cannot confirm, the record is kept and the result carries
                // exit code 3 together with the finalizer's detail text.
                if (!resultadoFinalizacao.Confirmado)
                {
                    return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = pendencia.ValorCentavos, MensagemOperador = "Finalizacao via CliSiTef nao pode ser confirmada; pendencia mantida.", NsuSitef = pendencia.NSUSitef, NsuHost = pendencia.NSUHost, PendenciaId = id, Erro = resultadoFinalizacao.Detalhe };
                }

                // The record is removed only after the finalizer reports Confirmado.
                store.Remover(id);
                return new ResultadoCli { Status = "aprovada", CodigoSaida = CodigosSaida.Aprovada, ValorCentavos = pendencia.ValorCentavos, MensagemOperador = aprovar ? "Venda pendente finalizada via CliSiTef; confirmacao enviada." : "Venda pendente finalizada via CliSiTef; cancelamento enviado.", NsuSitef = pendencia.NSUSitef, NsuHost = pendencia.NSUHost, LinhasCupom = pendencia.LinhasCupom, PendenciaId = id };
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync("Erro ao finalizar via CliSiTef DLL: " + ex.Message);
                // The error text lists the missing keys followed by the finalizer's exception
                // message; the stored record is left untouched.
                return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = pendencia.ValorCentavos, MensagemOperador = "Pendencia sem dados IntPos completos e falha na finalizacao via CliSiTef.", NsuSitef = pendencia.NSUSitef, NsuHost = pendencia.NSUHost, PendenciaId = id, Erro = "Campos IntPos ausentes: " + string.Join(", ", camposFaltantes) + ". Tentativa via CliSiTef: " + ex.Message };
            }
        }

        // Reaching this point means ObterCamposIntPosFaltantes found nothing missing, so at least
        // one of the two NSUs is present.
        if (string.IsNullOrWhiteSpace(pendencia.NSUHost) && !string.IsNullOrWhiteSpace(pendencia.NSUSitef))
        {
            await Console.Error.WriteLineAsync("Aviso: pendencia sem NSU Host; usando NSU SiTef no campo 012-000 como fallback.");
        }

        try
        {
            await Console.Error.WriteLineAsync("Enviando " + header + " da pendencia " + id + "...");
            // Field 012-000 carries NSUHost when present, otherwise NSUSitef. A null NomeProduto
            // is sent as an empty string.
            await clisitef.EnviarTransacaoAsync(new Application.Models.SolicitacaoSitef
            {
                Header = header,
                Campos = new Dictionary<string, string>
                {
                    ["001-000"] = pendencia.Identificacao,
                    ["002-000"] = pendencia.CupomFiscal,
                    ["010-000"] = pendencia.NomeProduto ?? string.Empty,
                    ["012-000"] = string.IsNullOrWhiteSpace(pendencia.NSUHost) ? pendencia.NSUSitef : pendencia.NSUHost,
                    ["027-000"] = pendencia.CodigoFinalizacao
                }
            }, ct);
            // Removal happens only after the send returns without throwing. Any exception skips
            // it, so the pending sale can be retried.
            store.Remover(id);
            return new ResultadoCli
            {
                Status = "aprovada",
                CodigoSaida = CodigosSaida.Aprovada,
                ValorCentavos = pendencia.ValorCentavos,
                MensagemOperador = aprovar ? "Venda pendente aprovada; CNF enviado." : "Venda pendente negada; NCN enviado.",
                NsuSitef = pendencia.NSUSitef,
                NsuHost = pendencia.NSUHost,
                LinhasCupom = pendencia.LinhasCupom,
                PendenciaId = id
            };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("Erro ao enviar " + header + ": " + ex.Message);
            return new ResultadoCli
            {
                Status = "erro",
                CodigoSaida = CodigosSaida.Erro,
                ValorCentavos = pendencia.ValorCentavos,
                MensagemOperador = "Falha ao confirmar venda pendente.",
                NsuSitef = pendencia.NSUSitef,
                NsuHost = pendencia.NSUHost,
                PendenciaId = id,
                Erro = ex.Message
            };
        }
    }


    /// <summary>
    /// Lists what ConsultarPendenciasTerminal returns, one formatted line per field, placed in
    /// LinhasCupom. It runs with the default token, so Ctrl+C does not stop it. Exit code 0 is
    /// returned even when zero fields come back.
    /// </summary>
    internal static async Task<ResultadoCli> ConsultarPendenciasAsync(CliArgs args, IServiceProvider provider)
    {
        if (provider.GetRequiredService<ConfiguracaoSitef>().ModoHomologacao) { return new ResultadoCli { Status = "aprovada", CodigoSaida = CodigosSaida.Aprovada, ValorCentavos = 0, MensagemOperador = "HMG: não há pendências reais no simulador." }; }
        try
        {
            await provider.GetRequiredService<IConfiguracaoTerminalSincronizador>().GarantirConfiguracaoValidaAsync(default);
            // Here the --ip override is applied after the configuration check and before the
            // consult runs.
            if (!string.IsNullOrWhiteSpace(args.IpSitef))
            {
                provider.GetRequiredService<ConfiguracaoSitef>().IpSitef = args.IpSitef;
            }

            await Console.Error.WriteLineAsync("Consultando pendencias do terminal via CliSiTef funcao 130...");
            var campos = provider.GetRequiredService<CliSiTefFinalizacaoService>().ConsultarPendenciasTerminal()
                .Select(c => $"Comando={c.Comando}; TipoCampo={c.TipoCampo}; TamMin={c.TamMinimo}; TamMax={c.TamMaximo}; Valor={c.Valor}")
                .ToList();
            return new ResultadoCli { Status = "aprovada", CodigoSaida = CodigosSaida.Aprovada, ValorCentavos = 0, MensagemOperador = $"Consulta concluida. {campos.Count} campo(s) retornado(s).", LinhasCupom = campos };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("Erro ao consultar pendencias: " + ex.Message);
            return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = 0, MensagemOperador = "Falha ao consultar pendencias do terminal.", Erro = ex.Message };
        }
    }

    /// <summary>
    /// Builds a pending sale from command-line values when the id is not stored. It returns null
    /// only when all six identifying values are blank; DataFiscal and HoraFiscal alone are not
    /// enough. Identificacao falls back to the id itself, so passing just --id plus a cupom value
    /// fills 001-000 from the id.
    /// </summary>
    internal static Application.Models.VendaPendenteConfirmacao? CriarPendenciaInformada(CliArgs args, string id)
    {
        if (string.IsNullOrWhiteSpace(args.IdentificacaoPendencia) &&
            string.IsNullOrWhiteSpace(args.CupomFiscalPendencia) &&
            string.IsNullOrWhiteSpace(args.NomeProdutoPendencia) &&
            string.IsNullOrWhiteSpace(args.NsuSitefPendencia) &&
            string.IsNullOrWhiteSpace(args.NsuHostPendencia) &&
            string.IsNullOrWhiteSpace(args.CodigoFinalizacaoPendencia))
        {
            return null;
        }

        return new Application.Models.VendaPendenteConfirmacao
        {
            Id = id,
            ValorCentavos = args.ValorCentavos,
            Identificacao = args.IdentificacaoPendencia ?? id,
            CupomFiscal = args.CupomFiscalPendencia ?? string.Empty,
            DataFiscal = args.DataFiscalPendencia,
            HoraFiscal = args.HoraFiscalPendencia,
            NomeProduto = args.NomeProdutoPendencia,
            NSUSitef = args.NsuSitefPendencia ?? string.Empty,
            NSUHost = args.NsuHostPendencia,
            CodigoFinalizacao = args.CodigoFinalizacaoPendencia ?? string.Empty,
            MensagemOperador = "Pendencia informada pela tela WPF."
        };
    }

    /// <summary>
    /// Yields, in send order, the keys whose source data is blank; any result sends
    /// ResolverPendenciaVendaAsync to the finalizer path. 012-000 counts as missing only when both
    /// NSUs are blank. For example, a record with NSUSitef "123", no NSUHost and no NomeProduto
    /// yields just "010-000".
    /// </summary>
    internal static IEnumerable<string> ObterCamposIntPosFaltantes(Application.Models.VendaPendenteConfirmacao pendencia)
    {
        if (string.IsNullOrWhiteSpace(pendencia.Identificacao)) yield return "001-000";
        if (string.IsNullOrWhiteSpace(pendencia.CupomFiscal)) yield return "002-000";
        if (string.IsNullOrWhiteSpace(pendencia.NomeProduto)) yield return "010-000";
        if (string.IsNullOrWhiteSpace(pendencia.NSUHost) && string.IsNullOrWhiteSpace(pendencia.NSUSitef)) yield return "012-000";
        if (string.IsNullOrWhiteSpace(pendencia.CodigoFinalizacao)) yield return "027-000";
    }

    /// <summary>
    /// A PIX payment uses the same error mapping as a card sale, but an approval is never recorded
    /// as pending. The CNF is sent at once, and its failure only warns, so the result stays
    /// approved.
    /// </summary>
    internal static async Task<ResultadoCli> ExecutarPixAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        var pixService = provider.GetRequiredService<IPixService>();
        await Console.Error.WriteLineAsync($"Iniciando pagamento PIX — R$ {args.ValorCentavos / 100m:F2}...");
        Application.Models.ResultadoPix resultado;
        try
        {
            resultado = await pixService.PagarAsync(new Application.Models.SolicitacaoPixVenda { ValorCentavos = args.ValorCentavos }, ct);
            await Console.Error.WriteLineAsync($"Concluído: {resultado.Status} — {resultado.MensagemOperador}");
        }
        catch (OperationCanceledException)
        {
            await Console.Error.WriteLineAsync("Operação cancelada pelo usuário.");
            resultado = new Application.Models.ResultadoPix { Status = Domain.Enums.StatusTransacao.Erro, MensagemOperador = "Operação cancelada.", Erro = "Interrompido via Ctrl+C." };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            resultado = new Application.Models.ResultadoPix { Status = Domain.Enums.StatusTransacao.ErroProcessamento, MensagemOperador = "Erro de comunicação com o TEF.", Erro = ex.Message };
        }

        if (resultado.Status == Domain.Enums.StatusTransacao.Aprovada)
        {
            try { await Console.Error.WriteLineAsync("Enviando confirmação de impressão PIX (CNF)..."); await pixService.ConfirmarImpressaoPagamentoAsync(true, ct); }
            catch (Exception exCnf) { await Console.Error.WriteLineAsync($"Aviso: falha ao enviar CNF PIX — {exCnf.Message}"); }
        }

        return ResultadoCli.De(resultado, args.ValorCentavos);
    }

    /// <summary>
    /// NsuSitef is passed through as given, null included. The progress text calls the null case
    /// the last transaction.
    /// </summary>
    internal static async Task<ResultadoCli> ExecutarCancelamentoAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        var cancelamentoService = provider.GetRequiredService<ICancelamentoService>();
        var desc = args.NsuSitef != null ? $"NSU {args.NsuSitef}" : "última transação";
        await Console.Error.WriteLineAsync($"Iniciando cancelamento — R$ {args.ValorCentavos / 100m:F2} ({desc})...");
        Application.Models.ResultadoCancelamento resultado;
        try
        {
            resultado = await cancelamentoService.CancelarAsync(new Application.Models.SolicitacaoCancelamento { ValorCentavos = args.ValorCentavos, TipoPagamento = args.TipoPagamento, NsuSitef = args.NsuSitef }, ct);
            await Console.Error.WriteLineAsync($"Concluído: {resultado.Status} — {resultado.MensagemOperador}");
        }
        catch (OperationCanceledException)
        {
            await Console.Error.WriteLineAsync("Operação cancelada pelo usuário.");
            resultado = new Application.Models.ResultadoCancelamento { Status = Domain.Enums.StatusTransacao.Erro, MensagemOperador = "Operação cancelada.", Erro = "Interrompido via Ctrl+C." };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            resultado = new Application.Models.ResultadoCancelamento { Status = Domain.Enums.StatusTransacao.ErroProcessamento, MensagemOperador = "Erro de comunicação com o TEF.", Erro = ex.Message };
        }

        // The CNF follows only an approved cancellation. Its failure is logged and does not change
        // the returned status.
        if (resultado.Status == Domain.Enums.StatusTransacao.Aprovada)
        {
            try { await Console.Error.WriteLineAsync("Enviando confirmação de cancelamento (CNF)..."); await cancelamentoService.ConfirmarImpressaoAsync(true, ct); }
            catch (Exception exCnf) { await Console.Error.WriteLineAsync($"Aviso: falha ao enviar CNF cancelamento — {exCnf.Message}"); }
        }

        return ResultadoCli.De(resultado, args.ValorCentavos);
    }

    /// <summary>
    /// Cancels a PIX payment identified by Documento and DataTransacao. Its CNF goes through
    /// ConfirmarImpressaoCancelamentoAsync, which is separate from the payment's confirmation call.
    /// </summary>
    internal static async Task<ResultadoCli> ExecutarCancelamentoPixAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        var pixService = provider.GetRequiredService<IPixService>();
        await Console.Error.WriteLineAsync($"Iniciando cancelamento PIX — R$ {args.ValorCentavos / 100m:F2} (doc: {args.Documento}, data: {args.DataTransacao})...");
        Application.Models.ResultadoPix resultado;
        try
        {
            resultado = await pixService.CancelarAsync(new Application.Models.SolicitacaoPixCancelamento { ValorCentavos = args.ValorCentavos, Documento = args.Documento, DataTransacao = args.DataTransacao }, ct);
            await Console.Error.WriteLineAsync($"Concluído: {resultado.Status} — {resultado.MensagemOperador}");
        }
        catch (OperationCanceledException)
        {
            await Console.Error.WriteLineAsync("Operação cancelada pelo usuário.");
            resultado = new Application.Models.ResultadoPix { Status = Domain.Enums.StatusTransacao.Erro, MensagemOperador = "Operação cancelada.", Erro = "Interrompido via Ctrl+C." };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            resultado = new Application.Models.ResultadoPix { Status = Domain.Enums.StatusTransacao.ErroProcessamento, MensagemOperador = "Erro de comunicação com o TEF.", Erro = ex.Message };
        }

        if (resultado.Status == Domain.Enums.StatusTransacao.Aprovada)
        {
            try { await Console.Error.WriteLineAsync("Enviando confirmação de cancelamento PIX (CNF)..."); await pixService.ConfirmarImpressaoCancelamentoAsync(true, ct); }
            catch (Exception exCnf) { await Console.Error.WriteLineAsync($"Aviso: falha ao enviar CNF cancelamento PIX — {exCnf.Message}"); }
        }

        return ResultadoCli.De(resultado, args.ValorCentavos);
    }

    internal static async Task<ResultadoCli> ExecutarReimpressaoAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        var reimpressaoService = provider.GetRequiredService<IReimpressaoService>();
        var desc = args.NsuSitef != null ? $"NSU {args.NsuSitef}" : "última transação";
        await Console.Error.WriteLineAsync($"Iniciando reimpressão — {desc}...");
        Application.Models.ResultadoReimpressao resultado;
        try
        {
            // A given NsuSitef selects the specific reprint; without one, the last receipt is
            // requested.
            resultado = args.NsuSitef != null
                ? await reimpressaoService.ReimprimirEspecificaAsync(args.NsuSitef, ct)
                : await reimpressaoService.ReimprimirUltimoAsync(ct);
            await Console.Error.WriteLineAsync($"Concluído: {resultado.Status} — {resultado.MensagemOperador}");
        }
        catch (OperationCanceledException)
        {
            await Console.Error.WriteLineAsync("Operação cancelada pelo usuário.");
            resultado = new Application.Models.ResultadoReimpressao { Status = Domain.Enums.StatusTransacao.Erro, MensagemOperador = "Operação cancelada.", Erro = "Interrompido via Ctrl+C." };
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            resultado = new Application.Models.ResultadoReimpressao { Status = Domain.Enums.StatusTransacao.ErroProcessamento, MensagemOperador = "Erro de comunicação com o TEF.", Erro = ex.Message };
        }

        if (resultado.Status == Domain.Enums.StatusTransacao.Aprovada)
        {
            try { await Console.Error.WriteLineAsync("Enviando confirmação de reimpressão (CNF)..."); await reimpressaoService.ConfirmarImpressaoAsync(true, ct); }
            catch (Exception exCnf) { await Console.Error.WriteLineAsync($"Aviso: falha ao enviar CNF reimpressão — {exCnf.Message}"); }
        }

        // A reprint has no amount, so the overload without ValorCentavos is used.
        return ResultadoCli.De(resultado);
    }
    /// <summary>
    /// In ModoHomologacao nothing is contacted. An already activated installation only
    /// resynchronizes configuration, passing the pinpad serial and true, and reads no code.
    /// Otherwise the activation code is read from the first line of standard input, trimmed, and
    /// only when the stdin flag was given; a blank line fails. Every failure returns an
    /// unsuccessful DeAtivacao with the exception message.
    /// </summary>
    internal static async Task<ResultadoCli> ExecutarAtivacaoAsync(CliArgs args, IServiceProvider provider, CancellationToken ct)
    {
        if (provider.GetRequiredService<ConfiguracaoSitef>().ModoHomologacao)
        {
            await Console.Error.WriteLineAsync("HMG: terminal simulado pronto para uso.");
            return ResultadoCli.DeAtivacao(true, "Ambiente de homologação ativo. Nenhum terminal real foi acionado.", null);
        }

        var configurador = provider.GetRequiredService<AtivacaoTerminalConfigurador>();
        await Console.Error.WriteLineAsync("Solicitando token de ativação...");
        try
        {
            if (configurador.EstaAtivado())
            {
                await provider.GetRequiredService<SimpleTefConfigurationSynchronizer>().SincronizarAsync(args.NumeroSeriePinpad, true, ct);
                return ResultadoCli.DeAtivacao(true, "Terminal ja ativado. Configuracao sincronizada com sucesso.", null);
            }

            if (!args.LerCodigoAtivacaoStdin) throw new InvalidOperationException("Informe o código de ativação pela entrada padrão usando --activation-code-stdin.");
            // The read honours the token, so Ctrl+C while waiting for input ends up in the catch
            // below.
            var codigoAtivacao = (await Console.In.ReadLineAsync(ct))?.Trim();
            if (string.IsNullOrWhiteSpace(codigoAtivacao)) throw new InvalidOperationException("O código de ativação não foi informado na entrada padrão.");

            await configurador.AtivarAsync(args.NumeroSeriePinpad, codigoAtivacao, ct);
            await Console.Error.WriteLineAsync("Concluído: terminal ativado e token gravado.");
            return ResultadoCli.DeAtivacao(true, "Terminal ativado. TokenRegistro gravado em CONFITLS.INI.", null);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            return ResultadoCli.DeAtivacao(false, "Falha ao ativar o terminal.", ex.Message);
        }
    }

    /// <summary>
    /// Deactivation always skips the activation check. Any exception from DesativarAsync returns an
    /// unsuccessful DeAtivacao carrying its message, with no exit code set here.
    /// </summary>
    internal static async Task<ResultadoCli> ExecutarDesativacaoAsync(IServiceProvider provider, CancellationToken ct)
    {
        if (provider.GetRequiredService<ConfiguracaoSitef>().ModoHomologacao)
        {
            return ResultadoCli.DeAtivacao(true, "Ambiente de homologação: nenhuma instalação real foi desvinculada.", null);
        }

        await Console.Error.WriteLineAsync("Desvinculando esta instalação do terminal...");
        try
        {
            await provider.GetRequiredService<AtivacaoTerminalConfigurador>().DesativarAsync(ct);
            await Console.Error.WriteLineAsync("Concluído: instalação revogada e dados locais removidos.");
            return ResultadoCli.DeAtivacao(true, "Terminal desvinculado com sucesso.", null);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Erro: {ex.Message}");
            return ResultadoCli.DeAtivacao(false, "Falha ao desvincular o terminal. O vínculo local foi preservado.", ex.Message);
        }
    }

    internal static ResultadoCli ObterHealth(IServiceProvider provider)
    {
        try
        {
            // In ModoHomologacao a fixed all-true StatusTerminal is reported, without calling the
            // checker.
            return provider.GetRequiredService<ConfiguracaoSitef>().ModoHomologacao
                ? ResultadoCli.DeHealth(new StatusTerminal(true, true, true))
                : ResultadoCli.DeHealth(provider.GetRequiredService<TerminalHealthChecker>().ObterStatus());
        }
        catch (Exception ex)
        {
            // A failure of the checker is reported as inactive with exit code 3, rather than
            // propagating to Main.
            return new ResultadoCli { Status = "erro", CodigoSaida = CodigosSaida.Erro, ValorCentavos = 0, MensagemOperador = "Não foi possível verificar o status do terminal.", Ativo = false, Erro = ex.Message };
        }
    }
}
