/*
 * Process exit codes, one per outcome; only an approved result exits with 0.
 */
namespace PdvCliSitef.CLI.Cli;

/// <summary>Códigos de saída do PdvCliSitef.CLI.</summary>
public static class CodigosSaida
{
    public const int Aprovada = 0;
    public const int Negada = 1;
    public const int Cancelada = 2;
    public const int Erro = 3;
}
