namespace PdvCliSitef.Infrastructure.Configuration;

/// <summary>
/// Resultado do health-check de um terminal POS.
/// </summary>
/// <param name="Ativo">
/// <see langword="true"/> quando o terminal possui configuração TLS gravada no INI,
/// credencial ativa e o aplicativo PDVSiTef está em execução.
/// </param>
/// <param name="TokenAtivo">
/// <see langword="true"/> quando o token TLS está presente no INI e existe credencial ativa.
/// </param>
/// <param name="PdvSitefAberto">
/// <see langword="true"/> quando o processo PDVSiTef está em execução.
/// </param>
public sealed record StatusTerminal(bool Ativo, bool TokenAtivo, bool PdvSitefAberto)
{
    /// <summary>
    /// Mensagem descritiva do motivo pelo qual <see cref="Ativo"/> é
    /// <see langword="false"/>, ou <see langword="null"/> quando o terminal está operacional.
    /// </summary>
    public string? Erro =>
        (TokenAtivo, PdvSitefAberto) switch
        {
            (true, true) => null,
            (false, true) => "Terminal não ativado. Realize a ativação antes de continuar.",
            (true, false) => "PDVSiTef não está em execução. Abra o aplicativo PDVSiTef para continuar.",
            (false, false) => "Terminal não ativado e PDVSiTef não está em execução. Ative o terminal e abra o aplicativo PDVSiTef para continuar.",
        };
}
