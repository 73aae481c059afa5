/*
 * Keeps the last terminal configuration read from the SimpleTEF API in a per-user JSON file beside
 * vendas-pendentes.json. Obter returns null while nothing is stored.
 */
using System.Text.Json;

namespace PdvCliSitef.Infrastructure.Configuration;

public sealed class SimpleTefConfigurationCacheStore
{
    private readonly string _caminhoArquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PdvCliSitef",
        "simpletef-configuracao.json");

    public SimpleTefConfiguracaoCache? Obter()
        => File.Exists(_caminhoArquivo)
            ? JsonSerializer.Deserialize<SimpleTefConfiguracaoCache>(File.ReadAllText(_caminhoArquivo))
            : null;

    public void Salvar(SimpleTefConfiguracaoCache cache)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_caminhoArquivo)!);
        File.WriteAllText(_caminhoArquivo, JsonSerializer.Serialize(cache));
    }

    public void Remover() => File.Delete(_caminhoArquivo);
}
