/*
 * Binds the pending-approval page to its view model and asks the view model to load its data on
 * every Loaded, so each return to the page reloads it.
 */
using System.Windows;
using System.Windows.Controls;
using PdvCliSitef.WPF.ViewModels;

namespace PdvCliSitef.WPF.Views;

public partial class AprovacaoPendenciasPage : Page
{
    private readonly AprovacaoPendenciasViewModel _viewModel;

    public AprovacaoPendenciasPage(AprovacaoPendenciasViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += (_, _) => _viewModel.Carregar();
    }
}
