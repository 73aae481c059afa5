/*
 * Runs PdvCliSitef.exe from the app's own folder with the given arguments and turns its standard
 * output, the CLI's JSON result, into a ResultadoCliProcesso. Each standard-error line is reported
 * to the progress, and the optional stdin text (the activation code) is written before the stream
 * is closed. Cancelling ends the process and returns status "cancelada". A run that yields no
 * result gives the default "erro" result with the reason in Erro.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PdvCliSitef.WPF.Cli;

public sealed class CliProcessRunner
{
    private const string Executavel = "PdvCliSitef.exe";

    public async Task<(string Comando, ResultadoCliProcesso Resultado)> ExecutarAsync(
        IEnumerable<string> args,
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        string? stdin = null)
    {
        var inicio = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, Executavel))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args)
            inicio.ArgumentList.Add(arg);
        var comando = Executavel + " " + string.Join(" ", inicio.ArgumentList.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));

        using var processo = new Process { StartInfo = inicio };
        try
        {
            processo.Start();
            var saida = processo.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var progresso = Task.Run(async () =>
            {
                while (await processo.StandardError.ReadLineAsync() is { } linha)
                    progress?.Report(linha);
            });

            if (stdin is not null)
                await processo.StandardInput.WriteLineAsync(stdin);
            processo.StandardInput.Close();

            await processo.WaitForExitAsync(ct);
            await progresso;
            return (comando, JsonSerializer.Deserialize<ResultadoCliProcesso>(await saida)
                ?? new ResultadoCliProcesso { Erro = "O PdvCliSitef.exe nao devolveu resultado." });
        }
        catch (OperationCanceledException)
        {
            processo.Kill(entireProcessTree: true);
            return (comando, new ResultadoCliProcesso { Status = "cancelada", CodigoSaida = 2, MensagemOperador = "Operação cancelada." });
        }
        catch (Exception ex)
        {
            return (comando, new ResultadoCliProcesso { Erro = "Falha ao executar o PdvCliSitef.exe: " + ex.Message });
        }
    }
}
