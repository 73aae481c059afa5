/*
 * Runs the external payment command with the single argument "reimpressao", feeds its progress
 * text into MensagemOperador, then copies the returned receipt lines into LinhasCupom and raises
 * ResultadoPronto. Estado is Processando while the run is awaited and goes back to Idle when the
 * result is applied, and Processando is re-notified alongside it. The generated cancel command
 * supplies the token passed to the runner.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Controls;
using PdvCliSitef.WPF.Services;

namespace PdvCliSitef.WPF.ViewModels;

public partial class ReimpressaoViewModel : ObservableObject
{
    private readonly CliProcessRunner _cli;

    /// <summary>
    /// Arguments are toast kind, title, message, and a flag that is true only for an approved
    /// result with at least one receipt line.
    /// </summary>
    public event Action<ToastKind, string, string, bool>? ResultadoPronto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Processando))]
    private EstadoReimpressao _estado = EstadoReimpressao.Idle;

    public bool Processando => Estado == EstadoReimpressao.Processando;

    [ObservableProperty]
    private string _mensagemOperador = string.Empty;

    public ObservableCollection<string> LinhasCupom { get; } = new();

    public ReimpressaoViewModel(CliProcessRunner cli, HistoricoSessao historico)
    {
        _cli = cli;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task IniciarReimpressaoAsync(System.Threading.CancellationToken ct)
    {
        Estado = EstadoReimpressao.Processando;
        MensagemOperador = "Iniciando processo PdvCliSitef.exe...";
        LinhasCupom.Clear();
        
        var args = new List<string> { "reimpressao" };
        // Progress<T> posts each report to the context it was created on, so the operator message
        // updates on the UI thread.
        var progress = new Progress<string>(msg => MensagemOperador = msg);
        var (_, resultado) = await _cli.ExecutarAsync(args, progress, ct);
        
        AplicarResultado(resultado);
    }

    private void AplicarResultado(ResultadoCliProcesso r)
    {
        LinhasCupom.Clear();
        foreach (var l in r.LinhasCupom) LinhasCupom.Add(l);

        Estado = EstadoReimpressao.Idle;
        MensagemOperador = string.Empty;

        // A cancelled run only resets the screen and raises no toast.
        if (r.Status == "cancelada") return;

        // Example: status "aprovada" with no receipt lines gives a Warning titled "Reimpressão sem
        // comprovante" and a false flag.
        bool autorizada = r.Status == "aprovada" && LinhasCupom.Count > 0;
        var (kind, titulo) = r.Status switch
        {
            "aprovada" => autorizada
                ? (ToastKind.Success, "Reimpressão autorizada")
                : (ToastKind.Warning, "Reimpressão sem comprovante"),
            "negada" => (ToastKind.Danger, "Reimpressão negada"),
            _ => (ToastKind.Warning, "Erro na comunicação"),
        };

        var mensagem = !string.IsNullOrWhiteSpace(r.MensagemOperador)
            ? r.MensagemOperador
            : (r.Erro ?? "O PDVCliSiTef não retornou uma mensagem detalhada.");

        ResultadoPronto?.Invoke(kind, titulo, mensagem, autorizada);
    }
}
