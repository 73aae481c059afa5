/*
 * Keeps this installation's SimpleTEF credential in a per-user JSON file beside
 * vendas-pendentes.json: an installation id, made the first time it is asked for and reused after
 * that, and the apiToken that activation returns. Remover deletes the file, so the next activation
 * starts a new installation.
 */
using System.Text.Json;

namespace PdvCliSitef.Infrastructure.Configuration;

public sealed class SimpleTefDeviceCredentialStore
{
    private readonly string _caminhoArquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PdvCliSitef",
        "simpletef-credencial.json");

    public string ObterInstallationId()
    {
        var credencial = Ler();
        if (credencial is not null)
            return credencial.InstallationId;

        credencial = new Credencial(Guid.NewGuid().ToString("N"), null);
        Salvar(credencial);
        return credencial.InstallationId;
    }

    public string? ObterApiToken() => Ler()?.ApiToken;

    public bool HasActiveCredential() => !string.IsNullOrWhiteSpace(ObterApiToken());

    public void SalvarApiToken(string apiToken) => Salvar(new Credencial(ObterInstallationId(), apiToken));

    public void Remover() => File.Delete(_caminhoArquivo);

    private Credencial? Ler()
        => File.Exists(_caminhoArquivo)
            ? JsonSerializer.Deserialize<Credencial>(File.ReadAllText(_caminhoArquivo))
            : null;

    private void Salvar(Credencial credencial)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_caminhoArquivo)!);
        File.WriteAllText(_caminhoArquivo, JsonSerializer.Serialize(credencial));
    }

    private sealed record Credencial(string InstallationId, string? ApiToken);
}
