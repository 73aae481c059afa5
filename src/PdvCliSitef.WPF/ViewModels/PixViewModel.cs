/*
 * Runs a charge, or a reversal when configuration enables it, through the external command-line
 * tool, then turns the tool's result into receipt lines and a notice. Each command copies its
 * inputs, marks its operation Processando so both PodePagar and PodeCancelar turn false, shows
 * progress text in the matching message, and awaits the runner. The matching Aplicar method copies
 * the receipt lines, sets the state back to Idle, clears the inputs and raises ResultadoPronto
 * unless the status is "cancelada".
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Controls;
using PdvCliSitef.WPF.Services;

namespace PdvCliSitef.WPF.ViewModels;

public partial class PixViewModel : ObservableObject
{
    private readonly CliProcessRunner _cli;

    /// <summary>
    /// Changing this state also re-raises PodeCancelar, because both flags read
    /// NenhumaOperacaoAtiva, so a running charge disables the reversal too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProcessandoPagamento))]
    [NotifyPropertyChangedFor(nameof(PodePagar))]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private EstadoPix _estadoPagamento = EstadoPix.Idle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProcessandoCancelamento))]
    [NotifyPropertyChangedFor(nameof(PodePagar))]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private EstadoPix _estadoCancelamento = EstadoPix.Idle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodePagar))]
    private long _valorPagamentoCentavos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private long _valorCancelamentoCentavos;

    /// <summary>
    /// Arguments are notice kind, title, subtitle, and a flag that is true only for an approval
    /// with an NSU and at least one receipt line.
    /// </summary>
    public event Action<ToastKind, string, string, bool>? ResultadoPronto;

    public bool ExibirCancelamentoHomologacao { get; }

    /// <summary>
    /// Both Pode flags require this, so the two operations never run at the same time.
    /// </summary>
    private bool NenhumaOperacaoAtiva =>
        EstadoPagamento == EstadoPix.Idle && EstadoCancelamento == EstadoPix.Idle;

    public bool ProcessandoPagamento => EstadoPagamento == EstadoPix.Processando;

    public bool ProcessandoCancelamento => EstadoCancelamento == EstadoPix.Processando;

    public bool PodePagar =>
        ValorPagamentoCentavos > 0 && NenhumaOperacaoAtiva;

    public bool PodeCancelar =>
        ExibirCancelamentoHomologacao &&
        ValorCancelamentoCentavos > 0 &&
        !string.IsNullOrWhiteSpace(Documento) &&
        NenhumaOperacaoAtiva;

    [ObservableProperty]
    private string _mensagemPagamento = string.Empty;

    public ObservableCollection<string> LinhasCupomPagamento { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    private string _documento = string.Empty;

    [ObservableProperty]
    private DateTime _dataOriginal = DateTime.Today;

    [ObservableProperty]
    private string _mensagemCancelamento = string.Empty;

    public ObservableCollection<string> LinhasCupomCancelamento { get; } = [];

    public ObservableCollection<string> LinhasCupomResultado { get; } = [];

    public PixViewModel(CliProcessRunner cli, HistoricoSessao historico, IConfiguration configuration)
    {
        _cli = cli;
        // Defaults to false when the key is absent, which makes PodeCancelar false and
        // CancelarAsync return at once.
        ExibirCancelamentoHomologacao =
            configuration.GetValue("Pix:ExibirCancelamentoHomologacao", false);
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that signals ct while the tool
    /// runs.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task PagarAsync(CancellationToken ct)
    {
        // The command has no CanExecute of its own, so the amount is checked again here.
        if (ValorPagamentoCentavos <= 0)
        {
            MessageBox.Show("Informe o valor do pagamento.", "PIX",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Copied before the await because AplicarResultadoPagamento zeroes the property, and the
        // notice must show the amount that was sent.
        var valorTransacionado = ValorPagamentoCentavos;

        EstadoPagamento = EstadoPix.Processando;
        MensagemPagamento = "Iniciando processo PdvCliSitef.exe...";
        LinhasCupomPagamento.Clear();
        LinhasCupomResultado.Clear();

        // The amount is sent as whole centavos, e.g. 1050 for R$ 10,50.
        var args = new[] { "pix", "--valor", valorTransacionado.ToString() };

        var progress = new Progress<string>(msg => MensagemPagamento = msg);
        // ConfigureAwait(true) resumes on the UI thread, which the bound properties and
        // collections need.
        var (_, res) = await _cli.ExecutarAsync(args, progress, ct).ConfigureAwait(true);
        AplicarResultadoPagamento(res, valorTransacionado);
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task CancelarAsync(CancellationToken ct)
    {
        if (!ExibirCancelamentoHomologacao)
            return;

        if (ValorCancelamentoCentavos <= 0 || string.IsNullOrWhiteSpace(Documento))
        {
            MessageBox.Show("Informe o valor, o documento e a data do PIX a cancelar.",
                "PIX - Cancelamento", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var valorTransacionado = ValorCancelamentoCentavos;
        // Trimmed once so the same text is both sent and shown in the notice.
        var documentoTransacionado = Documento.Trim();
        var dataOriginal = DataOriginal;

        EstadoCancelamento = EstadoPix.Processando;
        MensagemCancelamento = "Iniciando processo PdvCliSitef.exe...";
        LinhasCupomCancelamento.Clear();
        LinhasCupomResultado.Clear();

        // The original date is sent as two-digit day, two-digit month and four-digit year with no
        // separators.
        var args = new[]
        {
            "cancelamento-pix",
            "--valor", valorTransacionado.ToString(),
            "--documento", documentoTransacionado,
            "--data", dataOriginal.ToString("ddMMyyyy")
        };

        var progress = new Progress<string>(msg => MensagemCancelamento = msg);
        var (_, res) = await _cli.ExecutarAsync(args, progress, ct).ConfigureAwait(true);
        AplicarResultadoCancelamento(res, valorTransacionado, documentoTransacionado);
    }

    private void AplicarResultadoPagamento(ResultadoCliProcesso r, long valorTransacionado)
    {
        // Copies each line into this operation's list and into the shared result list.
        LinhasCupomPagamento.Clear();
        LinhasCupomResultado.Clear();
        foreach (var l in r.LinhasCupom)
        {
            LinhasCupomPagamento.Add(l);
            LinhasCupomResultado.Add(l);
        }

        // Resets happen before the status checks, so inputs are cleared even after a denial or
        // error.
        EstadoPagamento = EstadoPix.Idle;
        ValorPagamentoCentavos = 0;
        MensagemPagamento = string.Empty;

        // A "cancelada" status ends silently, with no notice.
        if (r.Status == "cancelada")
            return;

        // An approval counts as success only with a non-empty NsuSitef; without one it falls to
        // the warning branch.
        var aguardaImpressao = r.Status == "aprovada" &&
                               !string.IsNullOrEmpty(r.NsuSitef);

        // Unknown or empty statuses also fall to the communication-error warning.
        var (kind, title) = r.Status switch
        {
            "aprovada" when aguardaImpressao => (ToastKind.Success, "PIX aprovado"),
            "aprovada" => (ToastKind.Warning, "Erro na comunicação"),
            "negada" => (ToastKind.Danger, "PIX negado"),
            _ => (ToastKind.Warning, "Erro na comunicação"),
        };

        // e.g. 1050 centavos yields "R$ 10,50 - " followed by the detail message.
        var sub = $"{FormatarValor(valorTransacionado)} - {MensagemResultado(r)}";
        ResultadoPronto?.Invoke(kind, title, sub,
            aguardaImpressao && LinhasCupomPagamento.Count > 0);
    }

    private void AplicarResultadoCancelamento(
        ResultadoCliProcesso r,
        long valorTransacionado,
        string documentoTransacionado)
    {
        LinhasCupomCancelamento.Clear();
        LinhasCupomResultado.Clear();
        foreach (var l in r.LinhasCupom)
        {
            LinhasCupomCancelamento.Add(l);
            LinhasCupomResultado.Add(l);
        }

        EstadoCancelamento = EstadoPix.Idle;
        ValorCancelamentoCentavos = 0;
        // All reversal inputs go back to their starting values, with the date reset to today.
        Documento = string.Empty;
        DataOriginal = DateTime.Today;
        MensagemCancelamento = string.Empty;

        if (r.Status == "cancelada")
            return;

        var aguardaImpressao = r.Status == "aprovada" &&
                               !string.IsNullOrEmpty(r.NsuSitef);

        var (kind, title) = r.Status switch
        {
            "aprovada" when aguardaImpressao => (ToastKind.Success, "Cancelamento PIX aprovado"),
            "aprovada" => (ToastKind.Warning, "Erro na comunicação"),
            "negada" => (ToastKind.Danger, "Cancelamento PIX negado"),
            _ => (ToastKind.Warning, "Erro na comunicação"),
        };

        // The document is included so the operator can tell which reversal the notice refers to.
        var sub = $"{FormatarValor(valorTransacionado)} - Doc {documentoTransacionado} - {MensagemResultado(r)}";
        ResultadoPronto?.Invoke(kind, title, sub,
            aguardaImpressao && LinhasCupomCancelamento.Count > 0);
    }

    /// <summary>
    /// Dividing by 100m keeps the cents exact as a decimal before pt-BR currency formatting.
    /// </summary>
    private static string FormatarValor(long valorCentavos) =>
        (valorCentavos / 100m).ToString("C2", PtBr);

    /// <summary>
    /// Prefers the operator message, then Erro, then a fixed fallback text.
    /// </summary>
    private static string MensagemResultado(ResultadoCliProcesso r)
    {
        if (!string.IsNullOrWhiteSpace(r.MensagemOperador))
            return r.MensagemOperador;
        return r.Erro ?? "O PDVCliSiTef não retornou uma mensagem detalhada.";
    }

    /// <summary>
    /// Fetched once and reused by every FormatarValor call.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
