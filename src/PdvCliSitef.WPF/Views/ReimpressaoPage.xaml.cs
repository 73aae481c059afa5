/*
 * Binds the reprint page to its view model and turns each reported result into a toast. When the
 * result asks for it, a receipt window opens with the view model's receipt lines.
 */
using System.Windows;
using System.Windows.Controls;
using PdvCliSitef.WPF.ViewModels;

namespace PdvCliSitef.WPF.Views;

public partial class ReimpressaoPage : Page
{
    private readonly ReimpressaoViewModel _viewModel;

    public ReimpressaoPage(ReimpressaoViewModel viewModel)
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
        if (abrirCupomAutomatico && _viewModel.LinhasCupom.Count > 0)
        {
            // The lines are joined with the platform newline into one text. The window is owned by
            // the main window and shown modeless, so the page stays usable.
            var textoCupom = string.Join(Environment.NewLine, _viewModel.LinhasCupom);
            var cupom = new CupomWindow(textoCupom) { Owner = System.Windows.Application.Current.MainWindow };
            cupom.Show();
        }
    }
}
