/*
 * Polls the terminal service with the "health" command through the CLI runner, once when the
 * window loads and then every two seconds. Each result sets the status dot, its tooltip, a taskbar
 * overlay and which navigation items are visible. The load handler waits for the first check
 * before it picks the start page, and only then starts the timer. Two fields carry state from one
 * check to the next: a busy flag that skips overlapping checks, and the last token state, which
 * sends the user back to activation when an active token becomes inactive. Closing the window asks
 * for confirmation first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Views;
using Wpf.Ui.Controls;

namespace PdvCliSitef.WPF;

/// <summary>
/// Janela principal do sistema com navegação via NavigationView.
/// </summary>
public partial class MainWindow
{
    private readonly CliProcessRunner _cli;
    private readonly DispatcherTimer _statusTimer;
    private readonly bool _exibirPendencias;
    /// <summary>
    /// Stays null until the first check finishes. It is the fallback result while a check is still
    /// running, and it is how a change from active to inactive is detected.
    /// </summary>
    private bool? _tokenAtivoAnterior;
    /// <summary>
    /// Ticks run on the dispatcher thread, and a "health" call can take longer than the 2-second
    /// interval, so this flag makes a tick that arrives during a running check return at once.
    /// </summary>
    private bool _consultandoStatus;

    public MainWindow(IServiceProvider serviceProvider, IConfiguration configuration, CliProcessRunner cli)
    {
        InitializeComponent();

        _cli = cli;
        // Created here so that each status check can set an overlay on it.
        TaskbarItemInfo = new TaskbarItemInfo();
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _statusTimer.Tick += async (_, _) => await AtualizarStatusTerminalAsync();

        RootNavigation.SetServiceProvider(serviceProvider);
        _exibirPendencias = configuration.GetValue("Pendencias:ExibirTela", false);
        Loaded += OnLoaded;
        Closing += OnClosing;
        // Stopping the timer on Closed keeps ticks from updating controls of a window that is
        // gone.
        Closed += (_, _) => _statusTimer.Stop();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var resultado = System.Windows.MessageBox.Show(
            this,
            "Deseja realmente encerrar o aplicativo?",
            "Encerrar Simple TEF",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No);

        // No is the default button, and any answer other than Yes keeps the window open.
        if (resultado != System.Windows.MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var tokenAtivo = await AtualizarStatusTerminalAsync();
        RootNavigation.Navigate(tokenAtivo ? typeof(VendaPage) : typeof(AtivacaoPage));
        _statusTimer.Start();
    }

    private void PaneToggleButton_Click(object sender, RoutedEventArgs e)
    {
        RootNavigation.IsPaneOpen = !RootNavigation.IsPaneOpen;
        PaneToggleButton.Icon = new SymbolIcon
        {
            Symbol = RootNavigation.IsPaneOpen ? SymbolRegular.PanelLeftContract24 : SymbolRegular.PanelLeftExpand24,
        };
    }

    private async Task<bool> AtualizarStatusTerminalAsync()
    {
        if (_consultandoStatus)
        {
            // Returns the last known state without calling the CLI. Null, meaning no check has
            // finished yet, counts as inactive.
            return _tokenAtivoAnterior ?? false;
        }

        _consultandoStatus = true;

        // A failed check shows the terminal as inactive with its error, and keeps the last known
        // token state, so the gated pages stay as they were.
        var tokenAtivo = _tokenAtivoAnterior ?? false;
        var processoAberto = false;
        var ativo = false;
        string? erroStatus = null;

        try
        {
            var (_, status) = await _cli.ExecutarAsync(new[] { "health" });
            tokenAtivo = status.TokenAtivo ?? tokenAtivo;
            processoAberto = status.PdvSitefAberto ?? false;
            ativo = status.Ativo ?? false;
            erroStatus = status.Erro;
        }
        catch (Exception ex)
        {
            // Falha na consulta de status; o próximo tick tenta novamente.
            erroStatus = ex.Message;
        }
        finally
        {
            _consultandoStatus = false;
        }

        // The dot and its text follow the Ativo flag, while the visible pages follow TokenAtivo.
        // These are separate fields of the status.
        var brush = (Brush)FindResource(ativo ? "StatusSuccessTextBrush" : "StatusDangerTextBrush");
        TerminalStatusDot.Fill = brush;
        TerminalStatusText.Text = ativo ? "Ativo" : "Inativo";
        // An error text from the status takes priority. Otherwise the tooltip explains which of
        // the token and process conditions failed.
        TerminalStatusIndicator.ToolTip = string.IsNullOrWhiteSpace(erroStatus)
            ? MontarDetalheStatus(tokenAtivo, processoAberto)
            : erroStatus;
        if (TaskbarItemInfo is not null)
        {
            TaskbarItemInfo.Overlay = CriarOverlay(brush);
        }

        AtualizarDisponibilidadeNavegacao(tokenAtivo);

        return tokenAtivo;
    }

    private void AtualizarDisponibilidadeNavegacao(bool tokenAtivo)
    {
        var visibility = tokenAtivo ? Visibility.Visible : Visibility.Collapsed;
        VendaNavigationItem.Visibility = visibility;
        ReimpressaoNavigationItem.Visibility = visibility;
        CancelamentoNavigationItem.Visibility = visibility;
        PixNavigationItem.Visibility = visibility;
        PendenciasNavigationItem.Visibility = tokenAtivo && _exibirPendencias ? Visibility.Visible : Visibility.Collapsed;

        // Only a change from true to false redirects the user. On the first check the previous
        // value is null, and OnLoaded chooses the page itself.
        if (_tokenAtivoAnterior == true && !tokenAtivo)
        {
            RootNavigation.Navigate(typeof(AtivacaoPage));
        }

        _tokenAtivoAnterior = tokenAtivo;
    }

    /// <summary>
    /// Covers all four combinations. For example, token true and process false falls through to the
    /// last branch, "PDVSiTef não está em execução".
    /// </summary>
    private static string MontarDetalheStatus(bool tokenAtivo, bool processoAberto) =>
        tokenAtivo && processoAberto ? "Terminal ativo: TokenRegistro preenchido e PDVSiTef em execução."
        : !tokenAtivo && !processoAberto ? "Terminal inativo: TokenRegistro não encontrado e PDVSiTef fechado."
        : !tokenAtivo ? "Terminal inativo: TokenRegistro não está preenchido."
        : "Terminal inativo: PDVSiTef não está em execução.";

    private static ImageSource CriarOverlay(Brush brush)
    {
        // Draws a dot with radius 4, centred at (11,11), filled with the status brush and outlined
        // by a white pen of width 1.
        var drawing = new DrawingImage(new GeometryDrawing(
                brush,
                new Pen(Brushes.White, 1),
                new EllipseGeometry(new Point(11, 11), 4, 4)));

        // A frozen drawing can no longer be changed, so WPF needs no change tracking for it.
        drawing.Freeze();

        return drawing;
    }
}
