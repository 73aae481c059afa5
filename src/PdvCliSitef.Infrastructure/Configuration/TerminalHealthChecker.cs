/*
 * Decides synchronously whether the terminal can run card transactions by combining three local
 * checks: a non-blank TokenRegistro in CONFITLS.INI under the CliSiTef directory, an active
 * credential from the credential store, and a running PDVSiTef process. The parameterless
 * ObterStatus looks up the process and passes the result to the overload. Callers that already
 * know whether the process is running can call the overload directly.
 */
using System.Diagnostics;
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.Configuration;

/// <summary>
/// Verifica se o terminal POS está pronto para transações TEF antes de cada operação.
/// </summary>
/// <remarks>
/// <para>
/// Um terminal está <strong>ativo</strong> quando:
/// <list type="number">
///   <item>O INI contém <c>ConfiguracaoTLS.TokenRegistro</c> (TLS foi configurado).</item>
///   <item>Existe um <c>apiToken</c> ativo emitido pelo SimpleTEF para este terminal.</item>
///   <item>O processo <c>PDVSiTef</c> está em execução.</item>
/// </list>
/// </para>
/// <para>
/// O health-check é <strong>sempre síncrono</strong> e não realiza chamadas HTTP,
/// portanto não pode ser bloqueado por indisponibilidade da API.
/// </para>
/// </remarks>
public sealed class TerminalHealthChecker
{
    private readonly ConfiguracaoSitef _config;
    private readonly SimpleTefDeviceCredentialStore _credentialStore;

    public TerminalHealthChecker(ConfiguracaoSitef config, SimpleTefDeviceCredentialStore credentialStore)
    {
        _config = config;
        _credentialStore = credentialStore;
    }

    /// <summary>
    /// Retorna o status atual do terminal incluindo o motivo de indisponibilidade.
    /// </summary>
    /// <returns>
    /// Status com <see cref="StatusTerminal.Ativo"/> igual a <see langword="true"/> quando
    /// o INI contém tokens TLS, existe apiToken ativo no cache local
    /// <strong>e</strong> o PDVSiTef está em execução.
    /// </returns>
    public StatusTerminal ObterStatus()
    {
        // Any number of matching processes counts as open.
        Process[] processos = Process.GetProcessesByName("PDVSiTef");
        try
        {
            // Only the count is used, so the status is built before the handles are released.
            return ObterStatus(processos.Length > 0);
        }
        finally
        {
            // Disposes every returned Process handle, even when the overload throws.
            foreach (Process p in processos)
                p.Dispose();
        }
    }

    /// <summary>
    /// Retorna o status usando uma verificação de processo pré-calculada,
    /// evitando duplicação de <see cref="Process.GetProcessesByName(string)"/>.
    /// </summary>
    public StatusTerminal ObterStatus(bool pdvSitefAberto)
    {
        string iniPath   = Path.Combine(_config.DiretorioCliSiTef, "CONFITLS.INI");
        // Short-circuits, so the credential store is queried only when the INI token is non-blank.
        bool   tokenAtivo = !string.IsNullOrWhiteSpace(IniPatcher.ObterValor(iniPath, "ConfiguracaoTLS", "TokenRegistro"))
            && _credentialStore.HasActiveCredential();

        // For example, with the token present but the process closed, this gives (false, true,
        // false), whose Erro asks the user to open PDVSiTef.
        return new StatusTerminal(tokenAtivo && pdvSitefAberto, tokenAtivo, pdvSitefAberto);
    }
}
