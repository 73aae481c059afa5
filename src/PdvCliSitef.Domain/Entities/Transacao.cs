/*
 * Models one payment transaction. Kind, method, amount and installments are fixed in the
 * constructor, while authorization data, status and receipt lines stay writable for later updates.
 */
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.Domain.Entities;

/// <summary>
/// Representa uma transação de pagamento em curso ou finalizada.
/// </summary>
public sealed class Transacao
{
    /// <summary>
    /// Id and DataHora are taken once, when the object is created.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public TipoTransacao Tipo { get; }
    public TipoPagamento TipoPagamento { get; }
    /// <summary>
    /// Stored in cents, so 10.50 is 1050.
    /// </summary>
    public long ValorCentavos { get; }
    public int NumParcelas { get; }
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime DataHora { get; } = DateTime.Now;

    public string? NSUSitef { get; set; }
    public string? NSUHost { get; set; }
    public string? CodigoAutorizacao { get; set; }
    /// <summary>
    /// Starts at Pendente until a caller sets an outcome.
    /// </summary>
    public StatusTransacao Status { get; set; } = StatusTransacao.Pendente;
    public string? MensagemOperador { get; set; }

    /// <summary>Linhas do cupom da transação.</summary>
    public List<string> LinhasCupom { get; } = new();

    public Transacao(
        TipoTransacao tipo,
        TipoPagamento tipoPagamento,
        long valorCentavos,
        int numParcelas = 1)
    {
        // Only the amount is checked here, and zero is allowed.
        if (valorCentavos < 0)
            throw new ArgumentOutOfRangeException(
                nameof(valorCentavos), "Valor não pode ser negativo.");
        Tipo = tipo;
        TipoPagamento = tipoPagamento;
        ValorCentavos = valorCentavos;
        NumParcelas = numParcelas;
    }
}
