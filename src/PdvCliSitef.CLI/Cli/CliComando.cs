/*
 * Lists the subcommands the CLI accepts, one value per operation plus Ajuda.
 */
namespace PdvCliSitef.CLI.Cli;

/// <summary>Subcomandos do PdvCliSitef.CLI.</summary>
public enum CliComando
{
    Venda,
    Pix,
    Cancelamento,
    CancelamentoPix,
    Reimpressao,
    PendenciaVenda,
    ConsultarPendencias,
    Ativacao,
    Desativacao,
    Health,
    Ajuda
}
