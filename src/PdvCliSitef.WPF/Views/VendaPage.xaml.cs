/*
 * Shows each sale result from the view model as a toast. When auto-open is requested and receipt
 * lines exist, it joins the lines with newlines and opens them in a receipt window owned by the
 * main window.
 */
using PdvCliSitef.WPF.ViewModels;

namespace PdvCliSitef.WPF.Views;

public partial class VendaPage : System.Windows.Controls.Page
{
    private readonly VendaViewModel _viewModel;

    public VendaPage(VendaViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;

        viewModel.ResultadoPronto += OnResultadoPronto;
        // Detaching on unload keeps the view model's event from holding a reference to this page,
        // and from raising toasts on it, once the page is unloaded.
        Unloaded += (_, __) => viewModel.ResultadoPronto -= OnResultadoPronto;
    }

    private void OnResultadoPronto(PdvCliSitef.WPF.Controls.ToastKind kind, string titulo, string mensagem, bool abrirCupomAutomatico)
    {
        ResultToast.Show(titulo, mensagem, kind);

        if (abrirCupomAutomatico && _viewModel.Cupom.Count > 0)
        {
            var texto = string.Join(System.Environment.NewLine, _viewModel.Cupom);
            var janela = new CupomWindow(texto)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            janela.Show();
        }
    }
}
