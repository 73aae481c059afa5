/*
 * Registers the card-payment terminal by calling an external CLI process and turning its final
 * result into screen state and a toast. The constructor reads the current activation status from
 * CONFITLS.INI and the credential store, and the derived flags then decide which buttons are
 * enabled. Activation and unlinking both set Estado to Processando while the CLI runs, stream its
 * progress lines into MensagemOperador, and then return to Idle. Each ends by raising
 * ResultadoPronto, except that a cancelled activation raises nothing.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdvCliSitef.Domain.Entities;
using PdvCliSitef.Infrastructure.Configuration;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Controls;

namespace PdvCliSitef.WPF.ViewModels;

public partial class AtivacaoViewModel : ObservableObject
{
    private readonly CliProcessRunner _cli;
    private readonly ConfiguracaoSitef _config;
    private readonly SimpleTefDeviceCredentialStore _credentialStore;

    /// <summary>
    /// Any change to Estado re-evaluates Processando and every button flag, so the whole screen
    /// locks and unlocks through this one field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Processando))]
    [NotifyPropertyChangedFor(nameof(PodeAtivar))]
    [NotifyPropertyChangedFor(nameof(PodeEditarSerial))]
    [NotifyPropertyChangedFor(nameof(PodeExcluirToken))]
    private EstadoAtivacao _estado;

    [ObservableProperty]
    private string _mensagemOperador = string.Empty;

    [ObservableProperty]
    private string _textoProcessamento = "Ativando terminal...";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeAtivar))]
    private string _numeroSeriePinpad = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeAtivar))]
    private string _codigoAtivacao = string.Empty;

    /// <summary>
    /// This flag decides whether an activation code is required, whether unlinking is offered and
    /// which caption the main button shows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeAtivar))]
    [NotifyPropertyChangedFor(nameof(PodeEditarSerial))]
    [NotifyPropertyChangedFor(nameof(PodeExcluirToken))]
    [NotifyPropertyChangedFor(nameof(TextoBotaoAtivacao))]
    private bool _terminalAtivado;

    [ObservableProperty]
    private string _mensagemStatusAtivacao = string.Empty;

    /// <summary>
    /// The arguments are toast kind, title, message and a flag, which the code here always passes
    /// as false.
    /// </summary>
    public event Action<ToastKind, string, string, bool>? ResultadoPronto;

    public bool Processando => Estado == EstadoAtivacao.Processando;
    public bool PodeEditarSerial => !Processando;
    /// <summary>
    /// A serial number is always required, but a code only before activation. Example: with the
    /// terminal activated, serial "ABC" and an empty code, the result is true and the button syncs
    /// settings.
    /// </summary>
    public bool PodeAtivar => !string.IsNullOrWhiteSpace(NumeroSeriePinpad)
        && (TerminalAtivado || !string.IsNullOrWhiteSpace(CodigoAtivacao))
        && PodeEditarSerial;
    /// <summary>
    /// Unlinking is never offered in homologation mode, where the terminal counts as activated
    /// whatever the token says.
    /// </summary>
    public bool PodeExcluirToken => TerminalAtivado && !Processando && !_config.ModoHomologacao;
    public string TextoBotaoAtivacao => TerminalAtivado ? "SINCRONIZAR CONFIGURACAO" : "ATIVAR TERMINAL";

    public AtivacaoViewModel(
        CliProcessRunner cli,
        ConfiguracaoSitef config,
        SimpleTefDeviceCredentialStore credentialStore)
    {
        _cli = cli;
        _config = config;
        _credentialStore = credentialStore;

        // Called here so the first render reflects what is already on disk.
        AtualizarStatusAtivacao();
    }

    public void AtualizarStatusAtivacao()
    {
        try
        {
            var caminhoIni = Path.Combine(_config.DiretorioCliSiTef, "CONFITLS.INI");
            var tokenIni = IniPatcher.ObterValor(caminhoIni, "ConfiguracaoTLS", "TokenRegistro");

            // Outside homologation mode, both a non-blank INI token and an active stored
            // credential are needed; either one alone leaves the terminal counted as not
            // activated.
            TerminalAtivado = _config.ModoHomologacao || (!string.IsNullOrWhiteSpace(tokenIni) && _credentialStore.HasActiveCredential());

            MensagemStatusAtivacao = TerminalAtivado
                ? _config.ModoHomologacao
                    ? "Ambiente HMG ativo. As operações são simuladas e não possuem valor fiscal."
                    : "Terminal já está ativo. Nenhuma nova ativação é necessária."
                : "Informe o número de série do PIN pad para obter e registrar automaticamente o token do terminal.";
        }
        catch (Exception ex)
        {
            // A failed read counts as not activated, so activation stays available and the
            // operator sees the exception text.
            TerminalAtivado = false;
            MensagemStatusAtivacao = "Não foi possível verificar a ativação: " + ex.Message;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task AtivarAsync(CancellationToken ct)
    {
        // Repeats the button guard, because the command can still be run when the conditions do
        // not hold.
        if (!PodeAtivar) return;

        Estado = EstadoAtivacao.Processando;
        TextoProcessamento = TerminalAtivado ? "Sincronizando configuração..." : "Ativando terminal...";
        MensagemOperador = "Solicitando token de ativação...";

        var args = new List<string>
        {
            "ativacao",
            "--serial-number", NumeroSeriePinpad.Trim()
        };

        // The activation code goes to the CLI through stdin and only on first activation. Without
        // the flag, the CLI call acts as a settings sync.
        string? stdinContent = null;
        if (!TerminalAtivado)
        {
            args.Add("--activation-code-stdin");
            stdinContent = CodigoAtivacao.Trim();
        }

        // Progress<T> captures the synchronization context at creation, so CLI messages update the
        // bound property on the UI thread.
        var progress = new Progress<string>(msg => MensagemOperador = msg);
        var (_, resultado) = await _cli.ExecutarAsync(args, progress, ct, stdinContent);
        AplicarResultado(resultado);
    }

    [RelayCommand]
    private async Task ExcluirTokenAsync()
    {
        if (!PodeExcluirToken) return;

        var pergunta = MessageBox.Show(
            "Deseja realmente desvincular este computador? A instalação será liberada na API e uma nova ativação será necessária para usar o TEF.",
            "Desvincular terminal",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (pergunta != MessageBoxResult.Yes) return;

        Estado = EstadoAtivacao.Processando;
        TextoProcessamento = "Desvinculando terminal...";
        MensagemOperador = "Revogando a instalação na API...";

        var progress = new Progress<string>(msg => MensagemOperador = msg);
        // Unlinking passes no cancel token, so once confirmed it cannot be cancelled from this
        // screen.
        var (_, resultado) = await _cli.ExecutarAsync(["desativacao"], progress, CancellationToken.None);

        Estado = EstadoAtivacao.Idle;
        MensagemOperador = string.Empty;
        // On success the fields are cleared and the status is read again from disk instead of
        // being set directly.
        var aprovada = resultado.Status == "aprovada";
        if (aprovada)
        {
            NumeroSeriePinpad = string.Empty;
            CodigoAtivacao = string.Empty;
            AtualizarStatusAtivacao();
        }

        ResultadoPronto?.Invoke(
            aprovada ? ToastKind.Success : ToastKind.Danger,
            aprovada ? "Terminal desvinculado" : "Falha ao desvincular",
            aprovada ? resultado.MensagemOperador : (resultado.Erro ?? resultado.MensagemOperador),
            false);
    }

    private void AplicarResultado(ResultadoCliProcesso resultado)
    {
        Estado = EstadoAtivacao.Idle;
        MensagemOperador = string.Empty;

        // A cancelled run shows no toast and leaves the activation status as it was.
        if (resultado.Status == "cancelada")
        {
            return;
        }

        var aprovada = resultado.Status == "aprovada";
        // On failure, Erro is preferred and the operator message is the fallback. A blank result
        // is replaced by default text below.
        var mensagem = aprovada ? resultado.MensagemOperador : (resultado.Erro ?? resultado.MensagemOperador);

        if (string.IsNullOrWhiteSpace(mensagem))
        {
            mensagem = aprovada ? "Terminal ativado com sucesso." : "Não foi possível ativar o terminal.";
        }

        if (aprovada)
        {
            NumeroSeriePinpad = string.Empty;
            CodigoAtivacao = string.Empty;
            // Success sets the flag directly without reading the INI again.
            TerminalAtivado = true;
            MensagemStatusAtivacao = "Terminal já está ativo. Nenhuma nova ativação é necessária.";
        }
        else
        {
            // On failure, the status is read again from disk so the screen shows the real state
            // after a partial run.
            AtualizarStatusAtivacao();
        }

        ResultadoPronto?.Invoke(aprovada ? ToastKind.Success : ToastKind.Danger, aprovada ? "Terminal ativado" : "Falha na ativação", mensagem, false);
    }
}
