/*
 * Defines the JSON shapes exchanged with the SimpleTEF API and the local cache of terminal
 * settings. The activation request sends the activation code and installation id under camelCase
 * JSON names. The activation response adds the per-terminal token and apiToken pair to the
 * configuration fields it inherits. The cache record carries no JSON attributes, so it serializes
 * under its C# property names. Every string defaults to empty, so a field the JSON omits reads as
 * empty rather than null. LastSynchronizationUtc stays at the default DateTime until it is set.
 */
using System.Text.Json.Serialization;

namespace PdvCliSitef.Infrastructure.Configuration;

/// <summary>
/// Configuração do terminal devolvida pela API SimpleTEF, com os campos que o cache guarda.
/// </summary>
public record SimpleTefConfiguracaoDto
{
    [JsonPropertyName("serialNumber")]
    public string SerialNumber { get; init; } = string.Empty;

    [JsonPropertyName("cnpjEstabelecimento")]
    public string CnpjEstabelecimento { get; init; } = string.Empty;

    [JsonPropertyName("softDescriptor")]
    public string SoftDescriptor { get; init; } = string.Empty;

    [JsonPropertyName("mid")]
    public string Mid { get; init; } = string.Empty;

    [JsonPropertyName("terminal")]
    public string Terminal { get; init; } = string.Empty;
}

/// <summary>
/// DTO completo da configuração SimpleTEF retornada pela API.
/// </summary>
public sealed record SimpleTefAtivacaoDto : SimpleTefConfiguracaoDto
{
    // ── Credenciais únicas por terminal ───────────────────────────────────────
    //
    // SimpleTEF V2: cada terminal PDV deve receber seu próprio par token/apiToken.
    // A orientação operacional é que esses valores fiquem apenas em cache e sejam
    // regenerados na ativação/auto-provisionamento, nunca versionados.
    //
    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;

    /// <summary>
    /// Serialized as "apiToken". Like Token, it stays empty when the response omits it, so callers
    /// should test for blank values rather than null.
    /// </summary>
    [JsonPropertyName("apiToken")]
    public string ApiToken { get; init; } = string.Empty;
}

/// <summary>
/// Representação da requisição de ativação enviada para a API.
/// </summary>
public sealed record SimpleTefAtivacaoRequest
{
    /// <summary>Código de ativação fornecido durante o provisionamento.</summary>
    [JsonPropertyName("activationCode")]
    public string ActivationCode { get; init; } = string.Empty;

    /// <summary>Identificador único da instalação do terminal.</summary>
    [JsonPropertyName("installationId")]
    public string InstallationId { get; init; } = string.Empty;
}

/// <summary>
/// Cache local com os parâmetros retornados pela API SimpleTEF.
/// </summary>
public sealed record SimpleTefConfiguracaoCache
{
    /// <summary>Número de série do terminal provisionado.</summary>
    public string SerialNumber { get; init; } = string.Empty;

    /// <summary>CNPJ do estabelecimento cadastrado.</summary>
    public string CnpjEstabelecimento { get; init; } = string.Empty;

    /// <summary>Soft descriptor apresentado nos recibos.</summary>
    public string SoftDescriptor { get; init; } = string.Empty;

    /// <summary>Identificador lógico da loja (MID).</summary>
    public string Mid { get; init; } = string.Empty;

    /// <summary>Identificador lógico do terminal (POS).</summary>
    public string Terminal { get; init; } = string.Empty;

    /// <summary>Data/hora UTC da última sincronização com a API.</summary>
    public DateTime LastSynchronizationUtc { get; init; }
}
