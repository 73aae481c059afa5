/*
 * Binds the instant-payment page to its view model and turns each reported result into a toast.
 * When asked, a receipt window opens with the view model's result receipt lines.
 */
using System.Windows;
using System.Windows.Controls;
using PdvCliSitef.WPF.ViewModels;

namespace PdvCliSitef.WPF.Views;

public partial class PixPage : Page
{
    private readonly PixViewModel _viewModel;

    public PixPage(PixViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        viewModel.ResultadoPronto += OnResultadoPronto;
        Unloaded += (_, _) => viewModel.ResultadoPronto -= OnResultadoPronto;
    }

    private void OnResultadoPronto(Controls.ToastKind kind, string titulo, string mensagem, bool abrirCupomAutomatico)
    {
        ResultToast.Show(titulo, mensagem, kind);

        // Abre o cupom automaticamente se solicitado e há linhas a mostrar.
        if (abrirCupomAutomatico && _viewModel.LinhasCupomResultado.Count > 0)
        {
            // Uses LinhasCupomResultado, the same collection checked just above. The lines are
            // joined with the platform newline, and the window is owned by the main window and
            // shown modeless.
            var textoCupom = string.Join(Environment.NewLine, _viewModel.LinhasCupomResultado);
            var cupom = new CupomWindow(textoCupom) { Owner = System.Windows.Application.Current.MainWindow };
            cupom.Show();
        }
    }
}
