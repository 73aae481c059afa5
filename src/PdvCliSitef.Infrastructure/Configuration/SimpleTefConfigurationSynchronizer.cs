/*
 * Keeps the terminal configuration that the SimpleTEF API holds for this installation in the local
 * cache, and applies it to the shared ConfiguracaoSitef before terminal traffic: MID to NumeroLoja,
 * terminal to NumeroTerminal and CNPJ to CnpjEstabelecimento. In homologation mode nothing is read
 * or applied.
 */
using PdvCliSitef.Application.Interfaces;
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.Configuration;

public sealed class SimpleTefConfigurationSynchronizer : IConfiguracaoTerminalSincronizador
{
    private readonly ConfiguracaoSitef _config;
    private readonly SimpleTefClient _client;
    private readonly SimpleTefConfigurationCacheStore _cacheStore;
    private readonly SimpleTefDeviceCredentialStore _credentialStore;

    public SimpleTefConfigurationSynchronizer(
        ConfiguracaoSitef config,
        SimpleTefClient client,
        SimpleTefConfigurationCacheStore cacheStore,
        SimpleTefDeviceCredentialStore credentialStore)
    {
        _config = config;
        _client = client;
        _cacheStore = cacheStore;
        _credentialStore = credentialStore;
    }

    /// <summary>
    /// Without forcar, a cache already kept for the same serial number is returned as it is. A null
    /// serial number keeps the one in the cache, or takes the API's.
    /// </summary>
    public async Task<SimpleTefConfiguracaoCache> SincronizarAsync(string? serialNumber, bool forcar, CancellationToken ct = default)
    {
        var atual = _cacheStore.Obter();
        if (!forcar && atual is not null && atual.SerialNumber == serialNumber)
            return atual;

        var apiToken = _credentialStore.ObterApiToken();
        if (string.IsNullOrWhiteSpace(apiToken))
            throw new InvalidOperationException("Terminal nao ativado: nenhum apiToken armazenado para esta instalacao.");

        var configuracao = await _client.ObterConfiguracaoAsync(apiToken, ct);
        return SalvarCache(configuracao, serialNumber ?? atual?.SerialNumber);
    }

    public async Task GarantirConfiguracaoValidaAsync(CancellationToken ct = default)
    {
        if (_config.ModoHomologacao)
            return;

        var cache = _cacheStore.Obter() ?? await SincronizarAsync(null, false, ct);
        _config.NumeroLoja = cache.Mid;
        _config.NumeroTerminal = cache.Terminal;
        _config.CnpjEstabelecimento = cache.CnpjEstabelecimento;
    }

    internal SimpleTefConfiguracaoCache SalvarCache(SimpleTefConfiguracaoDto configuracao, string? serialNumber)
    {
        var cache = new SimpleTefConfiguracaoCache
        {
            SerialNumber = string.IsNullOrWhiteSpace(serialNumber) ? configuracao.SerialNumber : serialNumber,
            CnpjEstabelecimento = configuracao.CnpjEstabelecimento,
            SoftDescriptor = configuracao.SoftDescriptor,
            Mid = configuracao.Mid,
            Terminal = configuracao.Terminal,
            LastSynchronizationUtc = DateTime.UtcNow
        };
        _cacheStore.Salvar(cache);
        return cache;
    }
}
