/*
 * Builds the 79-character control string for field 501-001. Every character is '0' except a single
 * '1', at a 1-based position chosen by the operation and the payment type.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Application.Services;

internal static class ControleTransacoesSitef
{
    public const string Campo = "501-001";
    private const int TamanhoCampo = 79;

    public static string Venda(TipoPagamento tipoPagamento)
        => tipoPagamento is TipoPagamento.Cartao or TipoPagamento.Pix or TipoPagamento.Cheque
            ? HabilitarPosicao(5)
            : HabilitarPosicao(11);

    public static string Cancelamento(TipoPagamento tipoPagamento)
        => tipoPagamento is TipoPagamento.Cartao or TipoPagamento.Pix or TipoPagamento.Cheque
            ? HabilitarPosicao(7)
            : HabilitarPosicao(14);

    public static string ReimpressaoAdministrativa() => HabilitarPosicao(29);

    private static string HabilitarPosicao(int posicao)
    {
        var chars = new string('0', TamanhoCampo).ToCharArray();
        // The position is 1-based, so 5 gives "00001" followed by 74 zeros. A value outside 1..79
        // throws IndexOutOfRangeException.
        chars[posicao - 1] = '1';
        return new string(chars);
    }
}
