/*
 * Calls the SimpleTEF API under ConfiguracaoSitef.UrlSimpleTef through the shared HttpClient:
 * POST ativacao, then GET configuracao and POST revogacao, both authenticated by the apiToken as a
 * bearer token. A call the server refuses throws with the text the server answered.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.Configuration;

public sealed class SimpleTefClient
{
    private readonly HttpClient _http;
    private readonly ConfiguracaoSitef _config;

    public SimpleTefClient(HttpClient http, ConfiguracaoSitef config)
    {
        _http = http;
        _config = config;
    }

    /// <summary>
    /// Sends no Authorization header, because activation is the call that produces the apiToken.
    /// The body is deserialized with default JsonSerializer options, so property names must match
    /// the DTO's case.
    /// </summary>
    public async Task<SimpleTefAtivacaoDto> AtivarAsync(SimpleTefAtivacaoRequest requisicao, CancellationToken ct = default)
        => JsonSerializer.Deserialize<SimpleTefAtivacaoDto>(
            await EnviarAsync(HttpMethod.Post, "ativacao", null, JsonContent.Create(requisicao), ct))!;

    public async Task<SimpleTefConfiguracaoDto> ObterConfiguracaoAsync(string apiToken, CancellationToken ct = default)
        => JsonSerializer.Deserialize<SimpleTefConfiguracaoDto>(
            await EnviarAsync(HttpMethod.Get, "configuracao", apiToken, null, ct))!;

    /// <summary>
    /// Only the success status matters here, and the answer body is discarded.
    /// </summary>
    public Task RevogarAsync(string apiToken, CancellationToken ct = default)
        => EnviarAsync(HttpMethod.Post, "revogacao", apiToken, null, ct);

    /// <summary>
    /// Returns the raw response body, and each caller deserializes it into its own DTO.
    /// </summary>
    private async Task<string> EnviarAsync(HttpMethod metodo, string recurso, string? apiToken, HttpContent? conteudo, CancellationToken ct)
    {
        using var requisicao = new HttpRequestMessage(metodo, $"{_config.UrlSimpleTef.TrimEnd('/')}/{recurso}") { Content = conteudo };
        if (apiToken is not null)
            requisicao.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);

        using var resposta = await _http.SendAsync(requisicao, ct);
        // The body is read before the status check so that a refusal can quote it in the
        // exception.
        var corpo = await resposta.Content.ReadAsStringAsync(ct);
        if (!resposta.IsSuccessStatusCode)
            throw new HttpRequestException($"SimpleTEF recusou {recurso} ({(int)resposta.StatusCode}): {corpo}");

        return corpo;
    }
}
