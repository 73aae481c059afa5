/*
 * Binds the activation page to its view model and refreshes the activation status each time the
 * page loads. Every result the view model reports is shown as a toast.
 */
using System.Windows;
using System.Windows.Controls;
using PdvCliSitef.WPF.ViewModels;

namespace PdvCliSitef.WPF.Views;

public partial class AtivacaoPage : Page
{
    private readonly AtivacaoViewModel _viewModel;

    public AtivacaoPage(AtivacaoViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handler is added on load and removed on unload, so a page that is left and loaded
        // again holds exactly one subscription.
        _viewModel.ResultadoPronto += OnResultadoPronto;
        _viewModel.AtualizarStatusAtivacao();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.ResultadoPronto -= OnResultadoPronto;
    }

    /// <summary>
    /// This page shows only the toast and does not use the receipt flag.
    /// </summary>
    private void OnResultadoPronto(Controls.ToastKind kind, string titulo, string mensagem, bool abrirCupomAutomatico)
    {
        ResultToast.Show(titulo, mensagem, kind);
    }
}
