/*
 * Holds the settings for reaching the payment terminal server, identifying the store and terminal,
 * finding the card reader and running simulations. It is a mutable class, and every property
 * starts with a default, so an instance built without any values is usable and has no null
 * strings.
 */
namespace PdvCliSitef.Domain.Entities;

/// <summary>
/// Configuração do SiTef.
/// </summary>
public sealed class ConfiguracaoSitef
{
    // ── Comunicação com SiTef servidor ──
    public string IpSitef { get; set; } = string.Empty;
    public string DiretorioReq { get; set; } = string.Empty;
    public string DiretorioResp { get; set; } = string.Empty;
    public string DiretorioComprovantes { get; set; } = string.Empty;
    /// <summary>
    /// Counted in seconds, 60 unless set, so any millisecond API needs the value times 1000.
    /// </summary>
    public int TimeoutSegundos { get; set; } = 60;

    // ── Identificação do PDV / terminal ──
    public string CnpjEstabelecimento { get; set; } = string.Empty;
    public string CnpjAutomacao { get; set; } = string.Empty;
    public string DadosSubAdquirencia { get; set; } = string.Empty;
    public string NumeroTerminal { get; set; } = string.Empty;
    public string NumeroLoja { get; set; } = string.Empty;

    // ── Pinpad ──
    public string PortaPinpad { get; set; } = "AUTO_USB";
    public string DiretorioCliSiTef { get; set; } = @"C:\PDVCliSiTef";

    // ── Serviços de pagamento digital ──
    public string UrlTls { get; set; } = "tls-prod.fiservapp.com";
    public string UrlSimpleTef { get; set; } = "https://api.enoqpay.com/skytef/api/SimpleTef";

    /// <summary>
    /// False unless set.
    /// </summary>
    public bool ModoHomologacao { get; set; }
    public bool SalvarComprovantesAutomaticamente { get; set; }
    public string CenarioSimulacao { get; set; } = "por-valor";
    /// <summary>
    /// Simulation delay in milliseconds, 250 by default.
    /// </summary>
    public int AtrasoSimulacaoMs { get; set; } = 250;
}
