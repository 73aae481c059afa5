/*
 * Validates an amount in centavos and a payment type, runs the external payment command with
 * "venda", amount, type and instalment count, and turns the result into a toast raised through
 * ResultadoPronto. Approved results carrying a SiTef NSU are also added to the shared session
 * history. TipoPagamento holds "debito" or "credito", and the change hooks force Parcelas to 1 for
 * debit and clamp it to 1..18. After every result the amount is reset to zero and Estado returns
 * to Idle.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Controls;
using PdvCliSitef.WPF.Services;
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.WPF.ViewModels;

public partial class VendaViewModel : ObservableObject
{
    private readonly CliProcessRunner _cli;
    private readonly HistoricoSessao _historico;

    public event Action<ToastKind, string, string, bool>? ResultadoPronto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DebitoSelecionado))]
    [NotifyPropertyChangedFor(nameof(CreditoSelecionado))]
    private string _tipoPagamento = "debito";

    [ObservableProperty]
    private int _parcelas = 1;

    /// <summary>
    /// Setting false is ignored, so only checking a button changes TipoPagamento, and the other
    /// button's getter follows through the notifications raised for TipoPagamento.
    /// </summary>
    public bool DebitoSelecionado { get => TipoPagamento == "debito"; set { if(value) TipoPagamento = "debito"; } }
    public bool CreditoSelecionado { get => TipoPagamento == "credito"; set { if(value) TipoPagamento = "credito"; } }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValorFormatado))]
    private long _valorCentavos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Processando))]
    private EstadoVenda _estado = EstadoVenda.Idle;

    public bool Processando => Estado == EstadoVenda.Processando;

    /// <summary>
    /// Example: 12345 centavos is divided by 100 and shown as R$ 123,45 in pt-BR currency format.
    /// </summary>
    public string ValorFormatado => (ValorCentavos / 100m).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));

    [ObservableProperty]
    private string _mensagemOperador = string.Empty;

    public ObservableCollection<string> Cupom { get; } = new();

    public VendaViewModel(CliProcessRunner cli, HistoricoSessao historico)
    {
        _cli = cli;
        _historico = historico;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task IniciarPagamentoAsync(System.Threading.CancellationToken ct)
    {
        if (ValorCentavos <= 0)
        {
            MessageBox.Show("Informe um valor maior que zero.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Captured before the run because AplicarResultado zeroes ValorCentavos, while the history
        // record and the message need the amount that was sent.
        var valorTransacionado = ValorCentavos;

        Estado = EstadoVenda.Processando;
        MensagemOperador = "Iniciando processo PdvCliSitef.exe...";
        Cupom.Clear();

        if (CreditoSelecionado && (Parcelas < 1 || Parcelas > 18))
        {
            MessageBox.Show("Informe uma quantidade de parcelas entre 1 e 18.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Debit always sends 1 instalment, whatever Parcelas holds.
        var parcelasArg = CreditoSelecionado ? Parcelas : 1;
        var args = new List<string> { "venda", "--valor", ValorCentavos.ToString(), "--tipo", TipoPagamento, "--parcelas", parcelasArg.ToString() };
        var progress = new Progress<string>(msg => MensagemOperador = msg);
        var (_, resultado) = await _cli.ExecutarAsync(args, progress, ct);
        
        AplicarResultado(resultado, valorTransacionado);
    }

    private void AplicarResultado(ResultadoCliProcesso r, long valorTransacionado)
    {
        Cupom.Clear();
        foreach (var l in r.LinhasCupom) Cupom.Add(l);

        // Approval needs both the "aprovada" status and a non-empty NSU; an approval without an
        // NSU is neither recorded nor shown as a success.
        var autorizada = r.Status == "aprovada" && !string.IsNullOrEmpty(r.NsuSitef);

        if (autorizada)
        {
            _historico.Adicionar(new RegistroTransacao
            {
                Id = Guid.NewGuid().ToString(),
                DataHora = DateTime.Now,
                ValorCentavos = valorTransacionado,
                NSUSitef = r.NsuSitef,
                NSUHost = r.NsuHost,
                NomeProduto = "Venda",
                LinhasCupom = r.LinhasCupom
            });
        }

        // Formatted from the captured amount, since ValorCentavos is reset to zero just below.
        var valorFormatado = (valorTransacionado / 100m).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        
        Estado = EstadoVenda.Idle;
        ValorCentavos = 0;
        MensagemOperador = string.Empty;

        // Cancelled runs stop here without a toast, after the screen and the amount have already
        // been reset.
        if (r.Status == "cancelada") return;

        var (kind, titulo) = r.Status switch
        {
            "aprovada" => autorizada
                ? (ToastKind.Success, "Transação aprovada")
                : (ToastKind.Warning, "Erro na comunicação"),
            "negada" => (ToastKind.Danger, "Transação negada"),
            _ => (ToastKind.Warning, "Erro na comunicação"),
        };

        // The saved PDF path is appended only when the result reports one.
        var mensagemExibida = !string.IsNullOrWhiteSpace(r.CaminhoPdfComprovante) 
            ? $"{valorFormatado} — {r.MensagemOperador} PDF salvo em {r.CaminhoPdfComprovante}"
            : $"{valorFormatado} — {r.MensagemOperador}";

        // The last flag is true only when the sale is authorised and receipt lines came back.
        ResultadoPronto?.Invoke(kind, titulo, mensagemExibida, autorizada && Cupom.Count > 0);
    }

    partial void OnTipoPagamentoChanged(string value)
    {
        if (value == "debito") Parcelas = 1;
    }

    /// <summary>
    /// Assigning Parcelas here re-enters this hook once with the clamped value, which then passes
    /// unchanged; for example, 25 becomes 18 and 0 becomes 1.
    /// </summary>
    partial void OnParcelasChanged(int value)
    {
        if (value < 1) Parcelas = 1;
        else if (value > 18) Parcelas = 18;
    }
}
