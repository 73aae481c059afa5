/*
 * Cancels an earlier card payment by running an external command line through CliProcessRunner
 * with the amount in cents, the document number and the debit or credit type. The run's result is
 * mapped to a toast raised through ResultadoPronto. Estado and the inputs feed PodeCancelar. When
 * the run ends the form is cleared and Estado returns to Idle before subscribers are told the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Controls;
using PdvCliSitef.WPF.Services;

namespace PdvCliSitef.WPF.ViewModels;

/// <summary>
/// Lifecycle of the single-screen cancelamento UI.
/// </summary>
public enum EstadoCancelamento
{
    Idle,
    Processando
}

/// <summary>
/// State for the Cancelamento de Venda screen.
/// </summary>
public partial class CancelamentoViewModel : ObservableObject
{
    private readonly CliProcessRunner _cli;

    /// <summary>
    /// Raised when the cancel operation reaches a terminal outcome.
    /// </summary>
    public event Action<ToastKind, string, string, bool>? ResultadoPronto;

    /// <summary>
    /// Changing Estado re-raises Processando and PodeCancelar, so controls bound to them follow the
    /// Idle/Processando switch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Processando))]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private EstadoCancelamento _estado = EstadoCancelamento.Idle;

    [ObservableProperty]
    private string _mensagemOperador = string.Empty;

    public ObservableCollection<string> LinhasCupom { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private long _valorCentavos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private string _documento = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DebitoSelecionado))]
    [NotifyPropertyChangedFor(nameof(CreditoSelecionado))]
    private string _tipoPagamento = "debito";

    /// <summary>
    /// Only a true value writes TipoPagamento. A false set, as when a radio button is unchecked
    /// because its partner was checked, is ignored, so the type is never cleared.
    /// </summary>
    public bool DebitoSelecionado
    {
        get => TipoPagamento == "debito";
        set { if (value) { TipoPagamento = "debito"; } }
    }

    public bool CreditoSelecionado
    {
        get => TipoPagamento == "credito";
        set { if (value) { TipoPagamento = "credito"; } }
    }

    public bool Processando => Estado == EstadoCancelamento.Processando;
    /// <summary>
    /// For example, 0 cents or a document of only spaces keeps this false whatever the state.
    /// </summary>
    public bool PodeCancelar => ValorCentavos > 0 && !string.IsNullOrWhiteSpace(Documento) && Estado == EstadoCancelamento.Idle;

    public CancelamentoViewModel(CliProcessRunner cli, HistoricoSessao historico)
    {
        _cli = cli;
    }

    /// <summary>
    /// IncludeCancelCommand also generates a companion cancel command, whose token arrives here as
    /// ct and is passed to the CLI run.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task CancelarAsync(CancellationToken ct)
    {
        if (ValorCentavos <= 0 || string.IsNullOrWhiteSpace(Documento))
        {
            MessageBox.Show("Informe o valor e o documento/CV da venda a cancelar.", "Cancelamento", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Snapshot both user inputs before the async call so the result shows
        // what was submitted, even though the form is reset afterwards.
        var valorTransacionado = ValorCentavos;
        var documentoTransacionado = Documento.Trim();

        Estado = EstadoCancelamento.Processando;
        MensagemOperador = "Iniciando processo PdvCliSitef.exe...";
        LinhasCupom.Clear();

        // The amount is sent as integer cents, so 12,34 reais goes as 1234.
        var args = new List<string>
        {
            "cancelamento",
            "--valor", valorTransacionado.ToString(),
            "--tipo", TipoPagamento,
            "--nsu-sitef", documentoTransacionado
        };

        // Progress<T> captures the synchronization context when it is created, so reports from the
        // process are posted back to the thread that started the command before they touch
        // MensagemOperador.
        var progress = new Progress<string>(msg => MensagemOperador = msg);
        var (_, resultado) = await _cli.ExecutarAsync(args, progress, ct);

        AplicarResultado(resultado, valorTransacionado, documentoTransacionado);
    }

    /// <summary>
    /// The final event argument is true only for a confirmed cancellation that produced receipt
    /// lines.
    /// </summary>
    private void AplicarResultado(ResultadoCliProcesso r, long valorTransacionado, string documentoTransacionado)
    {
        LinhasCupom.Clear();
        foreach (var l in r.LinhasCupom) { LinhasCupom.Add(l); }

        // Reset to idle before raising ResultadoPronto.
        Estado = EstadoCancelamento.Idle;
        ValorCentavos = 0;
        Documento = string.Empty;
        MensagemOperador = string.Empty;

        // Uses the values captured before the awaited call, not ValorCentavos/Documento,
        // which the reset above just cleared.
        var formatado = (valorTransacionado / 100m).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

        // A cancelada status stops here, with the form already reset and no ResultadoPronto
        // raised.
        if (r.Status == "cancelada")
        {
            return;
        }

        // Only an "aprovada" with an NSU counts as a confirmed cancellation.
        var aprovadaComNsuCerto = r.Status == "aprovada"
            && !string.IsNullOrEmpty(r.NsuSitef);

        // Uses the CLI's operator message first, then its error text, then a fixed fallback.
        var defaultBody = !string.IsNullOrWhiteSpace(r.MensagemOperador)
            ? r.MensagemOperador
            : r.Erro ?? "O PDVCliSiTef não retornou uma mensagem detalhada.";
        // An aprovada without an NSU falls into the same warning as an unknown status.
        var (tipo, titulo) = r.Status switch
            {
                "aprovada" when aprovadaComNsuCerto => (ToastKind.Success, "Cancelamento aprovado"),
                "aprovada" => (ToastKind.Warning, "Erro na comunicação"),
                "negada" => (ToastKind.Danger, "Cancelamento negado"),
                _ => (ToastKind.Warning, "Erro na comunicação")
            };

        // For example, 1234 cents becomes 12.34m and formats with the pt-BR currency as R$ 12,34
        // at the start of the message.
        var mensagem = $"{formatado} - Doc/CV {documentoTransacionado} - {defaultBody}";
        ResultadoPronto?.Invoke(tipo, titulo, mensagem, aprovadaComNsuCerto && LinhasCupom.Count > 0);
    }
}
