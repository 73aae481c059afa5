/*
 * Activates and deactivates this installation of the terminal. It counts as activated by
 * TerminalHealthChecker's token rule: a non-blank TokenRegistro in section ConfiguracaoTLS of
 * DiretorioCliSiTef/CONFITLS.INI and an active credential. Activation writes the token the API
 * returns, stores the apiToken and caches the configuration with the serial number. Deactivation
 * revokes the installation at the API first, so when that fails every local piece stays.
 */
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.Configuration;

public sealed class AtivacaoTerminalConfigurador
{
    private const string Secao = "ConfiguracaoTLS";
    private const string Chave = "TokenRegistro";

    private readonly ConfiguracaoSitef _config;
    private readonly SimpleTefClient _client;
    private readonly SimpleTefDeviceCredentialStore _credentialStore;
    private readonly SimpleTefConfigurationCacheStore _cacheStore;
    private readonly SimpleTefConfigurationSynchronizer _sincronizador;
    private readonly TerminalHealthChecker _healthChecker;

    public AtivacaoTerminalConfigurador(
        ConfiguracaoSitef config,
        SimpleTefClient client,
        SimpleTefDeviceCredentialStore credentialStore,
        SimpleTefConfigurationCacheStore cacheStore,
        SimpleTefConfigurationSynchronizer sincronizador,
        TerminalHealthChecker healthChecker)
    {
        _config = config;
        _client = client;
        _credentialStore = credentialStore;
        _cacheStore = cacheStore;
        _sincronizador = sincronizador;
        _healthChecker = healthChecker;
    }

    private string CaminhoIni => Path.Combine(_config.DiretorioCliSiTef, "CONFITLS.INI");

    // The token rule does not depend on the PDVSiTef process, so any value may be passed for it.
    public bool EstaAtivado() => _healthChecker.ObterStatus(pdvSitefAberto: false).TokenAtivo;

    public async Task AtivarAsync(string? serialNumber, string codigoAtivacao, CancellationToken ct = default)
    {
        var ativacao = await _client.AtivarAsync(new SimpleTefAtivacaoRequest
        {
            ActivationCode = codigoAtivacao,
            InstallationId = _credentialStore.ObterInstallationId()
        }, ct);

        IniPatcher.DefinirValor(CaminhoIni, Secao, Chave, ativacao.Token);
        _credentialStore.SalvarApiToken(ativacao.ApiToken);
        _sincronizador.SalvarCache(ativacao, serialNumber);
    }

    public async Task DesativarAsync(CancellationToken ct = default)
    {
        var apiToken = _credentialStore.ObterApiToken();
        if (string.IsNullOrWhiteSpace(apiToken))
            throw new InvalidOperationException("Esta instalacao nao possui credencial ativa para revogar.");

        await _client.RevogarAsync(apiToken, ct);
        _credentialStore.Remover();
        _cacheStore.Remover();
        IniPatcher.RemoverValor(CaminhoIni, Secao, Chave);
    }
}
